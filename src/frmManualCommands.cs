/*
 * A dialog that drives the board's manual outputs live. It edits the dispenser's
 * CmdManualCommandsArgs in place: each toggle writes its element of the shared array, and every
 * change calls Send, which writes the whole command and shows the result. The _Sending flag stops
 * the constructor's setup and Send's own speed read-back from starting further sends. Closing the
 * form clears every output and writes once more.
 */
using System;
using System.Windows.Forms;
using HERO_VirtualDrv;

namespace JalmeZa
{
    /// <summary>
    /// One toggle per output; each change is sent to the board, and closing turns every output off.
    /// </summary>
    public partial class frmManualCommands : Form
    {
        private SHDDispenser _Drv = null;
        /// <summary>
        /// While true, Send and nudSpeed_ValueChanged return at once. It is set for the whole
        /// constructor and for each call to Send.
        /// </summary>
        private bool _Sending = false;

        public frmManualCommands(SHDDispenser pDrv, int pCircuits)
        {
            InitializeComponent();

            _Drv = pDrv;
            CmdManualCommandsArgs myCmd = _Drv.ManualCommands;
            _Sending = true;
            // Only the first pCircuits valves get a toggle, capped by the array length: pCircuits
            // 30 gives 24.
            for (int i = 0; i < pCircuits && i < myCmd.OpenEv.Length; i++)
            {
                AddToggle("EV " + (i + 1).ToString(), myCmd.OpenEv, i);
            }
            for (int i = 0; i < myCmd.AgitatorOn.Length; i++)
            {
                AddToggle("Agitator " + (i + 1).ToString(), myCmd.AgitatorOn, i);
            }
            // Aux output 0 is the cup
            AddToggle("Open cup", myCmd.AuxOut, 0);
            for (int i = 1; i < myCmd.AuxOut.Length; i++)
            {
                AddToggle("Aux " + i.ToString(), myCmd.AuxOut, i);
            }
            // These assignments can raise the change events, but Send returns at once while
            // _Sending is still true.
            chkMotorOn.Checked = myCmd.MotorOn;
            nudSpeed.Value = myCmd.MotorSpeed;
            _Sending = false;
        }

        private void AddToggle(string pText, bool[] pOutputs, int pIndex)
        {
            CheckBox myToggle = new CheckBox();
            myToggle.Text = pText;
            myToggle.Width = 110;
            // Checked is set before the handler is attached, so the initial state sends nothing.
            myToggle.Checked = pOutputs[pIndex];
            myToggle.CheckedChanged += delegate
            {
                // The closure writes straight into the shared array at pIndex, then sends the
                // whole command.
                pOutputs[pIndex] = myToggle.Checked;
                Send();
            };
            flpOutputs.Controls.Add(myToggle);
        }

        private void Send()
        {
            if (_Sending) return;
            _Sending = true;
            try
            {
                SHDCmdResult myResult = _Drv.WriteManualCommands();
                lblResult.Text = "Sent: " + myResult.eResult.ToString();
                // The board driver clamps the speed in place
                nudSpeed.Value = _Drv.ManualCommands.MotorSpeed;
            }
            catch (Exception ex)
            {
                lblResult.Text = ex.Message;
            }
            // The flag is cleared after the catch too, so one failed write does not block later
            // sends.
            _Sending = false;
        }

        private void chkMotorOn_CheckedChanged(object sender, EventArgs e)
        {
            _Drv.ManualCommands.MotorOn = chkMotorOn.Checked;
            Send();
        }

        private void nudSpeed_ValueChanged(object sender, EventArgs e)
        {
            if (_Sending) return;
            // The cast fits because the designer caps nudSpeed at 255.
            _Drv.ManualCommands.MotorSpeed = (byte)nudSpeed.Value;
            Send();
        }

        private void frmManualCommands_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clears every output and the motor, then writes once. The result is not shown, and an
            // exception from this write is not caught here.
            _Drv.ManualCommands.SetAllDisabled();
            _Drv.WriteManualCommands();
        }
    }
}
