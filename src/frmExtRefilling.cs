/*
 * Shows a topmost window that counts down a refilling period for the external canisters of one
 * agitation group and lists each such canister's current level. On load it builds one grid row per
 * matching canister, sizes the window to fit, then calls SetTiming(0) to draw the starting state.
 * Each later SetTiming call moves the progress bar, updates the remaining-time label and rewrites
 * the level cells in the same canister order. The stop button calls Abort on the driver passed in.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using HERO_VirtualDrv;

namespace JalmeZa
{
    public partial class frmExtRefilling : Form
    {
        private SHDDispenser _Drv = null;
        private int _AgitatorGroup = 0;
        private int _TotalSeconds = 0;

        /// <summary>
        /// pTotalSeconds becomes the progress bar maximum, so it bounds every value SetTiming can
        /// display.
        /// </summary>
        public frmExtRefilling(SHDDispenser pDrv, int pAgitatorGroup, int pTotalSeconds)
        {
            InitializeComponent();

            _Drv = pDrv;
            _AgitatorGroup = pAgitatorGroup;
            this.Text += " - Group " + _AgitatorGroup.ToString();
            _TotalSeconds = pTotalSeconds;
            pbTiming.Maximum = _TotalSeconds;
        }

        public void SetTiming(int pSeconds)
        {
            try
            {
                // Clamping keeps pbTiming.Value within its Maximum. A negative value makes the
                // assignment throw, and the empty catch then leaves the display unchanged.
                if (pSeconds > _TotalSeconds)
                    pSeconds = _TotalSeconds;

                pbTiming.Value = pSeconds;
                // The remaining time is total minus elapsed, e.g. total 150 and pSeconds 30 give
                // 120 seconds, shown as "02:00". Only minutes and seconds are formatted, so whole
                // hours are not shown.
                TimeSpan ts = new TimeSpan(0, 0, (_TotalSeconds - pSeconds));
                lblTiming.Text = ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");

                RefreshGrid();      // refresh grid dgFilling

                this.Refresh();
            }
            catch
            { }
        }

        private void RefreshGrid()
        {
            try
            {
                int zRow = 0;
                // Rows are matched by position. zRow counts only canisters passing the same filter
                // PrepareDbGrid used, so row N holds the Nth matching canister, and the bounds
                // check skips any canister without a row.
                for (int i = 0; i < _Drv.Canisters.Count; i++)
                {
                    if ((_Drv.Canisters[i].Settings.IsExternal) &&
                        (_Drv.Canisters[i].Settings.ExtData.AgitationGroup == _AgitatorGroup))
                    {
                        if (zRow < dgFilling.Rows.Count)
                            dgFilling.Rows[zRow].Cells["colPerc"].Value = _Drv.Canisters[i].Settings.ExtData.InternalCurrentLevelPerc;
                        zRow++;
                    }
                }
            }
            catch
            { }
        }

        private void frmExtRefilling_Load(object sender, EventArgs e)
        {
            PrepareDbGrid();

            SetTiming(0);       // initialize form timing
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            _Drv.Abort();
        }

        private void ResizeForm()
        {
            try
            {
                // The height is the first row's height times the row count, plus the button and
                // status strip heights, e.g. 3 rows of 22 plus 41 and 35 give 142. With no rows
                // the designer size stays.
                if (dgFilling.Rows.Count > 0)
                    this.ClientSize = new Size(this.ClientSize.Width, (dgFilling.Rows[0].Height * dgFilling.Rows.Count) + btnStop.Height + sbTiming.Height);
            }
            catch
            { }
        }

        private void PrepareDbGrid()
        {
            try
            {
                var zPerc_unit = new global::HERO_UnitText.Unit(0L, "Perc", "%", 1.0, 2, 2, false, true);
                global::HERO_UnitText.UnitTextColumn colPerc = (global::HERO_UnitText.UnitTextColumn)this.dgFilling.Columns["colPerc"];
                colPerc.SetUnitFormat(zPerc_unit);

                for (int i = 0; i < dgFilling.Columns.Count; i++)
                {
                    // Widths use integer division, e.g. 405 / 3 gives 135 per column.
                    dgFilling.Columns[i].Width = dgFilling.Width / dgFilling.Columns.Count;
                }

                for (int i = 0; i < _Drv.Canisters.Count; i++)
                {
                    if ((_Drv.Canisters[i].Settings.IsExternal) &&
                        (_Drv.Canisters[i].Settings.ExtData.AgitationGroup == _AgitatorGroup))
                    {
                        dgFilling.Rows.Add(_Drv.Canisters[i].Circuit.ToString(), _Drv.Canisters[i].Association.ColorantCode,
                            _Drv.Canisters[i].Settings.ExtData.InternalCurrentLevelPerc);
                    }
                }

                ResizeForm();
            }
            catch
            { }
        }

    }
}
