namespace JalmeZa
{
    partial class frmManualCommands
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
            this.flpOutputs = new System.Windows.Forms.FlowLayoutPanel();
            this.chkMotorOn = new System.Windows.Forms.CheckBox();
            this.lblSpeed = new System.Windows.Forms.Label();
            this.nudSpeed = new System.Windows.Forms.NumericUpDown();
            this.lblResult = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudSpeed)).BeginInit();
            this.SuspendLayout();
            // 
            // flpOutputs
            // 
            this.flpOutputs.AutoScroll = true;
            this.flpOutputs.Location = new System.Drawing.Point(12, 12);
            this.flpOutputs.Name = "flpOutputs";
            this.flpOutputs.Size = new System.Drawing.Size(480, 250);
            this.flpOutputs.TabIndex = 0;
            // 
            // chkMotorOn
            // 
            this.chkMotorOn.Location = new System.Drawing.Point(12, 272);
            this.chkMotorOn.Name = "chkMotorOn";
            this.chkMotorOn.Size = new System.Drawing.Size(90, 20);
            this.chkMotorOn.TabIndex = 1;
            this.chkMotorOn.Text = "Motor on";
            this.chkMotorOn.CheckedChanged += new System.EventHandler(this.chkMotorOn_CheckedChanged);
            // 
            // lblSpeed
            // 
            this.lblSpeed.Location = new System.Drawing.Point(110, 274);
            this.lblSpeed.Name = "lblSpeed";
            this.lblSpeed.Size = new System.Drawing.Size(80, 16);
            this.lblSpeed.Text = "Motor speed";
            // 
            // nudSpeed
            // 
            this.nudSpeed.Location = new System.Drawing.Point(195, 272);
            this.nudSpeed.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudSpeed.Name = "nudSpeed";
            this.nudSpeed.Size = new System.Drawing.Size(60, 20);
            this.nudSpeed.TabIndex = 2;
            this.nudSpeed.ValueChanged += new System.EventHandler(this.nudSpeed_ValueChanged);
            // 
            // lblResult
            // 
            this.lblResult.Location = new System.Drawing.Point(12, 305);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(390, 16);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(417, 300);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // frmManualCommands
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(504, 335);
            this.Controls.Add(this.flpOutputs);
            this.Controls.Add(this.chkMotorOn);
            this.Controls.Add(this.lblSpeed);
            this.Controls.Add(this.nudSpeed);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmManualCommands";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Manual commands";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmManualCommands_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.nudSpeed)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpOutputs;
        private System.Windows.Forms.CheckBox chkMotorOn;
        private System.Windows.Forms.Label lblSpeed;
        private System.Windows.Forms.NumericUpDown nudSpeed;
        private System.Windows.Forms.Label lblResult;
        private System.Windows.Forms.Button btnClose;
    }
}
