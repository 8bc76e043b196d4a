namespace JalmeZa
{
    partial class frmAdvancedSettings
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
            this.grpSettings = new System.Windows.Forms.GroupBox();
            this.pgSettings = new System.Windows.Forms.PropertyGrid();
            this.grpAgitation = new System.Windows.Forms.GroupBox();
            this.pgAgitation = new System.Windows.Forms.PropertyGrid();
            this.btnWrite = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.grpSettings.SuspendLayout();
            this.grpAgitation.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpSettings
            // 
            this.grpSettings.Controls.Add(this.pgSettings);
            this.grpSettings.Location = new System.Drawing.Point(12, 12);
            this.grpSettings.Name = "grpSettings";
            this.grpSettings.Size = new System.Drawing.Size(300, 300);
            this.grpSettings.TabIndex = 0;
            this.grpSettings.TabStop = false;
            this.grpSettings.Text = "Board setup";
            // 
            // pgSettings
            // 
            this.pgSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgSettings.HelpVisible = false;
            this.pgSettings.Name = "pgSettings";
            this.pgSettings.PropertySort = System.Windows.Forms.PropertySort.NoSort;
            this.pgSettings.ToolbarVisible = false;
            this.pgSettings.TabIndex = 0;
            // 
            // grpAgitation
            // 
            this.grpAgitation.Controls.Add(this.pgAgitation);
            this.grpAgitation.Location = new System.Drawing.Point(318, 12);
            this.grpAgitation.Name = "grpAgitation";
            this.grpAgitation.Size = new System.Drawing.Size(300, 300);
            this.grpAgitation.TabIndex = 1;
            this.grpAgitation.TabStop = false;
            this.grpAgitation.Text = "Automatic agitation";
            // 
            // pgAgitation
            // 
            this.pgAgitation.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgAgitation.HelpVisible = false;
            this.pgAgitation.Name = "pgAgitation";
            this.pgAgitation.PropertySort = System.Windows.Forms.PropertySort.NoSort;
            this.pgAgitation.ToolbarVisible = false;
            this.pgAgitation.TabIndex = 0;
            // 
            // btnWrite
            // 
            this.btnWrite.Location = new System.Drawing.Point(462, 318);
            this.btnWrite.Name = "btnWrite";
            this.btnWrite.Size = new System.Drawing.Size(75, 23);
            this.btnWrite.TabIndex = 2;
            this.btnWrite.Text = "Write";
            this.btnWrite.UseVisualStyleBackColor = true;
            this.btnWrite.Click += new System.EventHandler(this.btnWrite_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(543, 318);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // frmAdvancedSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(630, 353);
            this.Controls.Add(this.grpSettings);
            this.Controls.Add(this.grpAgitation);
            this.Controls.Add(this.btnWrite);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmAdvancedSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Advanced settings";
            this.grpSettings.ResumeLayout(false);
            this.grpAgitation.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.GroupBox grpSettings;
        private System.Windows.Forms.PropertyGrid pgSettings;
        private System.Windows.Forms.GroupBox grpAgitation;
        private System.Windows.Forms.PropertyGrid pgAgitation;
        private System.Windows.Forms.Button btnWrite;
        private System.Windows.Forms.Button btnClose;
    }
}
