/*
 * Drives the WinForms dialogs of SHDDispenser from inside the loop that runs them. OnShown arms a
 * timer before the Show call. Once the dialog is visible, the timer runs a callback that reads or
 * edits controls found by name with Find, and closes the form so the Show call returns. The tests
 * then check what the dialogs sent to the Rig board.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using HERO_VirtualDrv;
using JalmeZa;
using Xunit;

namespace JalmeZa.Tests
{
    public class DialogTests
    {
        /// <summary>Runs pAct once on the first shown form of type T, from the message loop</summary>
        private static void OnShown<T>(Action<T> pAct) where T : Form
        {
            // A Forms timer ticks on the UI thread, so it fires inside the dialog's message loop
            // and may touch its controls.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                // Disposing the timer before acting makes the callback run only once, even if pAct
                // takes longer than the interval.
                timer.Dispose();
                pAct(form);
            };
            timer.Start();
        }

        private static T Find<T>(Form pForm, string pName) where T : Control
        {
            // Searches child controls at any depth; a name that is not found throws on [0].
            return (T)pForm.Controls.Find(pName, true)[0];
        }

        [Fact]
        public void AdvancedSettingsWriteOnlyWhenEditingIsAllowed()
        {
            using (Rig rig = new Rig())
            {
                bool canWrite = true;
                // Without the true argument the Write button is disabled, so nothing can be
                // written.
                OnShown<frmAdvancedSettings>(f => { canWrite = Find<Button>(f, "btnWrite").Enabled; f.Close(); });
                rig.Drv.ShowAdvancedSettings();
                Assert.False(canWrite);

                int setups = rig.Received('s').Length;
                object shown = null;
                OnShown<frmAdvancedSettings>(f =>
                {
                    shown = Find<PropertyGrid>(f, "pgSettings").SelectedObject;
                    rig.Drv.Settings.ScaleEnable = true; // as edited in the grid
                    rig.Drv.Agitation.Speed = 250;
                    Find<Button>(f, "btnWrite").PerformClick();
                    f.Close();
                });
                rig.Drv.ShowAdvancedSettings(true);
                Assert.Same(rig.Drv.Settings, shown);
                Assert.Equal(setups + 1, rig.Received('s').Length);
                // Chars 12-13 are the flags byte of the s frame, and ScaleEnable is its bit 0x08.
                // Speed 250 is clamped to 204, both in the driver's Agitation and in byte 4 of the
                // board's agitation data.
                Assert.Equal(8, Convert.ToByte(rig.Received('s').Last().Substring(12, 2), 16) & 8);
                Assert.Equal(204, rig.Drv.Agitation.Speed);
                Assert.Equal(204, rig.Board.Agitation[4]);
            }
        }

        [Fact]
        public void ManualCommandsSendEachToggleAndTurnAllOffOnClose()
        {
            using (Rig rig = new Rig())
            {
                string[] toggles = null;
                OnShown<frmManualCommands>(f =>
                {
                    CheckBox[] boxes = Find<FlowLayoutPanel>(f, "flpOutputs").Controls.OfType<CheckBox>().ToArray();
                    toggles = boxes.Select(b => b.Text).ToArray();
                    boxes.First(b => b.Text == "EV 2").Checked = true;
                    boxes.First(b => b.Text == "Open cup").Checked = true;
                    Find<CheckBox>(f, "chkMotorOn").Checked = true;
                    Find<NumericUpDown>(f, "nudSpeed").Value = 5;
                    Assert.Equal(15, Find<NumericUpDown>(f, "nudSpeed").Value); // raised to the minimum
                    f.Close();
                });
                // With 4 EVs the panel lists four EV boxes, three agitators, the cup and seven aux
                // outputs.
                rig.Drv.ShowManualCommands(4);
                Assert.Equal(new[] { "EV 1", "EV 2", "EV 3", "EV 4", "Agitator 1", "Agitator 2", "Agitator 3", "Open cup",
                    "Aux 1", "Aux 2", "Aux 3", "Aux 4", "Aux 5", "Aux 6", "Aux 7" }, toggles);
                // EV 2, the cup, the motor at the minimum speed, the speed raised again, all off
                Assert.Equal(new[] { "00-00-02-00-00-00", "00-00-02-00-00-01", "00-00-02-0F-20-01", "00-00-02-0F-20-01", "00-00-00-00-00-00" },
                    rig.Received('M'));
            }
        }

        [Fact]
        public void RefillWindowShowsTheGroupsCanisters()
        {
            using (Rig rig = new Rig(false))
            {
                // One external canister on circuit 3, in agitation group 1, filled to 50 of 100.
                rig.OpenWithCanisters("<Canister><Circuit>3</Circuit><Settings><IsExternal>true</IsExternal><ExtData><AgitationGroup>1</AgitationGroup>" +
                    "<InternalCapacity>100</InternalCapacity><InternalCurrentLevel>50</InternalCurrentLevel><PumpMlPerSec>25</PumpMlPerSec>" +
                    "</ExtData></Settings><Association><ColorantCode>Y2</ColorantCode></Association></Canister>");
                string title = null;
                object[] row = null;
                OnShown<frmExtRefilling>(f =>
                {
                    title = f.Text;
                    DataGridViewRow first = Find<DataGridView>(f, "dgFilling").Rows[0];
                    row = first.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue).ToArray();
                });
                Assert.True(rig.Drv.ControlForExtCanisterFull());
                Assert.EndsWith("Group 1", title);
                // The row shows the circuit, the colorant code and the level, 50 / 100, with two
                // decimals.
                Assert.Equal(new object[] { "3", "Y2", "50.00 %" }, row);
            }
        }
    }
}
