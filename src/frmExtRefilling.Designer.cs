namespace JalmeZa
{
    partial class frmExtRefilling
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExtRefilling));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.sbTiming = new System.Windows.Forms.StatusStrip();
            this.pbTiming = new System.Windows.Forms.ToolStripProgressBar();
            this.lblTiming = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.btnStop = new System.Windows.Forms.Button();
            this.dgFilling = new System.Windows.Forms.DataGridView();
            this.colCircuit = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCode = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPerc = new HERO_UnitText.UnitTextColumn();
            this.sbTiming.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgFilling)).BeginInit();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "stop2.ico");
            // 
            // sbTiming
            // 
            this.sbTiming.Dock = System.Windows.Forms.DockStyle.Top;
            this.sbTiming.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.pbTiming,
            this.lblTiming,
            this.toolStripStatusLabel2});
            this.sbTiming.Location = new System.Drawing.Point(0, 0);
            this.sbTiming.Name = "sbTiming";
            this.sbTiming.Size = new System.Drawing.Size(405, 35);
            this.sbTiming.TabIndex = 1;
            this.sbTiming.Text = "statusStrip1";
            // 
            // pbTiming
            // 
            this.pbTiming.Name = "pbTiming";
            this.pbTiming.Size = new System.Drawing.Size(100, 29);
            // 
            // lblTiming
            // 
            this.lblTiming.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTiming.ForeColor = System.Drawing.Color.DodgerBlue;
            this.lblTiming.Margin = new System.Windows.Forms.Padding(0, 6, 0, 6);
            this.lblTiming.Name = "lblTiming";
            this.lblTiming.Size = new System.Drawing.Size(288, 23);
            this.lblTiming.Spring = true;
            this.lblTiming.Text = "00:00";
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(0, 30);
            // 
            // btnStop
            // 
            this.btnStop.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnStop.ImageKey = "stop2.ico";
            this.btnStop.ImageList = this.imageList1;
            this.btnStop.Location = new System.Drawing.Point(0, 109);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(405, 41);
            this.btnStop.TabIndex = 1;
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // dgFilling
            // 
            this.dgFilling.AllowUserToAddRows = false;
            this.dgFilling.AllowUserToDeleteRows = false;
            this.dgFilling.AllowUserToResizeColumns = false;
            this.dgFilling.AllowUserToResizeRows = false;
            this.dgFilling.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgFilling.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgFilling.ColumnHeadersVisible = false;
            this.dgFilling.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colCircuit,
            this.colCode,
            this.colPerc});
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.Color.DodgerBlue;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.Color.DodgerBlue;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgFilling.DefaultCellStyle = dataGridViewCellStyle1;
            this.dgFilling.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgFilling.EnableHeadersVisualStyles = false;
            this.dgFilling.Location = new System.Drawing.Point(0, 35);
            this.dgFilling.Name = "dgFilling";
            this.dgFilling.ReadOnly = true;
            this.dgFilling.RowHeadersVisible = false;
            this.dgFilling.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.dgFilling.Size = new System.Drawing.Size(405, 74);
            this.dgFilling.TabIndex = 0;
            // 
            // colCircuit
            // 
            this.colCircuit.HeaderText = "Circuit";
            this.colCircuit.Name = "colCircuit";
            this.colCircuit.ReadOnly = true;
            // 
            // colCode
            // 
            this.colCode.HeaderText = "Code";
            this.colCode.Name = "colCode";
            this.colCode.ReadOnly = true;
            // 
            // colPerc
            // 
            this.colPerc.HeaderText = "Perc";
            this.colPerc.Name = "colPerc";
            this.colPerc.ReadOnly = true;
            // 
            // frmExtRefilling
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(405, 150);
            this.ControlBox = false;
            this.Controls.Add(this.dgFilling);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.sbTiming);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmExtRefilling";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "public canister refilling";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmExtRefilling_Load);
            this.sbTiming.ResumeLayout(false);
            this.sbTiming.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgFilling)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.StatusStrip sbTiming;
        private System.Windows.Forms.ToolStripProgressBar pbTiming;
        private System.Windows.Forms.ToolStripStatusLabel lblTiming;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.DataGridView dgFilling;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCircuit;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCode;
        private HERO_UnitText.UnitTextColumn colPerc;
    }
}
