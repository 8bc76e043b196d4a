using System;
using System.Windows.Forms;
using HERO_VirtualDrv;

namespace JalmeZa
{
    /// <summary>
    /// Shows the board setup and the automatic agitation; with pAllowEditCode they can be changed
    /// and written to the board.
    /// </summary>
    public partial class frmAdvancedSettings : Form
    {
        private SHDDispenser _Drv = null;

        public frmAdvancedSettings(SHDDispenser pDrv, bool pAllowEditCode)
        {
            InitializeComponent();

            _Drv = pDrv;
            pgSettings.SelectedObject = _Drv.Settings;
            pgAgitation.SelectedObject = _Drv.Agitation;
            // Without the permission the values are only shown
            pgSettings.Enabled = pAllowEditCode;
            pgAgitation.Enabled = pAllowEditCode;
            btnWrite.Enabled = pAllowEditCode;
        }

        private void btnWrite_Click(object sender, EventArgs e)
        {
            try
            {
                SHDCmdResult mySettingsResult = _Drv.WriteSettings();
                SHDCmdResult myAgitationResult = _Drv.WriteAgitation();
                // The board driver clamps speed and groups in place
                pgAgitation.Refresh();
                if (mySettingsResult.eResult != E_MessageResult.Ok || myAgitationResult.eResult != E_MessageResult.Ok)
                {
                    MessageBox.Show(this, "Writing to the board failed: setup " + mySettingsResult.eResult + ", agitation " + myAgitationResult.eResult,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
