namespace PWI4.ASCOM
{
    partial class AscomTelescopeSetupDialog
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxRateLimiting = new System.Windows.Forms.CheckBox();
            this.labelMessagesPerTimeslice = new System.Windows.Forms.Label();
            this.numericMessagesPerTimeslice = new System.Windows.Forms.NumericUpDown();
            this.labelTimesliceSeconds = new System.Windows.Forms.Label();
            this.numericTimesliceSeconds = new System.Windows.Forms.NumericUpDown();
            this.checkBoxResetOnAbort = new System.Windows.Forms.CheckBox();
            this.checkBoxResetOnTrackingOff = new System.Windows.Forms.CheckBox();
            this.checkBoxResetOnSecondSlew = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericMessagesPerTimeslice)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericTimesliceSeconds)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxRateLimiting
            // 
            this.checkBoxRateLimiting.Location = new System.Drawing.Point(12, 80);
            this.checkBoxRateLimiting.Name = "checkBoxRateLimiting";
            this.checkBoxRateLimiting.Size = new System.Drawing.Size(276, 20);
            this.checkBoxRateLimiting.Text = "Limit the rate of log messages";
            // 
            // labelMessagesPerTimeslice
            // 
            this.labelMessagesPerTimeslice.Location = new System.Drawing.Point(12, 108);
            this.labelMessagesPerTimeslice.Name = "labelMessagesPerTimeslice";
            this.labelMessagesPerTimeslice.Size = new System.Drawing.Size(190, 20);
            this.labelMessagesPerTimeslice.Text = "Messages per timeslice";
            // 
            // numericMessagesPerTimeslice
            // 
            this.numericMessagesPerTimeslice.Location = new System.Drawing.Point(208, 106);
            this.numericMessagesPerTimeslice.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            this.numericMessagesPerTimeslice.Name = "numericMessagesPerTimeslice";
            this.numericMessagesPerTimeslice.Size = new System.Drawing.Size(80, 20);
            // 
            // labelTimesliceSeconds
            // 
            this.labelTimesliceSeconds.Location = new System.Drawing.Point(12, 136);
            this.labelTimesliceSeconds.Name = "labelTimesliceSeconds";
            this.labelTimesliceSeconds.Size = new System.Drawing.Size(190, 20);
            this.labelTimesliceSeconds.Text = "Timeslice (seconds)";
            // 
            // numericTimesliceSeconds
            // 
            this.numericTimesliceSeconds.DecimalPlaces = 1;
            this.numericTimesliceSeconds.Location = new System.Drawing.Point(208, 134);
            this.numericTimesliceSeconds.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.numericTimesliceSeconds.Name = "numericTimesliceSeconds";
            this.numericTimesliceSeconds.Size = new System.Drawing.Size(80, 20);
            // 
            // checkBoxResetOnAbort
            // 
            this.checkBoxResetOnAbort.Location = new System.Drawing.Point(12, 164);
            this.checkBoxResetOnAbort.Name = "checkBoxResetOnAbort";
            this.checkBoxResetOnAbort.Size = new System.Drawing.Size(276, 20);
            this.checkBoxResetOnAbort.Text = "Reset RA/Dec rates on abort slew";
            // 
            // checkBoxResetOnTrackingOff
            // 
            this.checkBoxResetOnTrackingOff.Location = new System.Drawing.Point(12, 188);
            this.checkBoxResetOnTrackingOff.Name = "checkBoxResetOnTrackingOff";
            this.checkBoxResetOnTrackingOff.Size = new System.Drawing.Size(276, 20);
            this.checkBoxResetOnTrackingOff.Text = "Reset RA/Dec rates when tracking turns off";
            // 
            // checkBoxResetOnSecondSlew
            // 
            this.checkBoxResetOnSecondSlew.Location = new System.Drawing.Point(12, 212);
            this.checkBoxResetOnSecondSlew.Name = "checkBoxResetOnSecondSlew";
            this.checkBoxResetOnSecondSlew.Size = new System.Drawing.Size(276, 20);
            this.checkBoxResetOnSecondSlew.Text = "Reset RA/Dec rates on the second slew";
            // 
            // cmdOK
            // 
            this.cmdOK.Location = new System.Drawing.Point(164, 244);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Location = new System.Drawing.Point(229, 244);
            // 
            // AscomTelescopeSetupDialog
            // 
            this.ClientSize = new System.Drawing.Size(300, 276);
            this.Controls.Add(this.checkBoxRateLimiting);
            this.Controls.Add(this.labelMessagesPerTimeslice);
            this.Controls.Add(this.numericMessagesPerTimeslice);
            this.Controls.Add(this.labelTimesliceSeconds);
            this.Controls.Add(this.numericTimesliceSeconds);
            this.Controls.Add(this.checkBoxResetOnAbort);
            this.Controls.Add(this.checkBoxResetOnTrackingOff);
            this.Controls.Add(this.checkBoxResetOnSecondSlew);
            this.Name = "AscomTelescopeSetupDialog";
            this.Text = "PWI4 ASCOM Telescope Setup";
            ((System.ComponentModel.ISupportInitialize)(this.numericMessagesPerTimeslice)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericTimesliceSeconds)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.CheckBox checkBoxRateLimiting;
        private System.Windows.Forms.Label labelMessagesPerTimeslice;
        private System.Windows.Forms.NumericUpDown numericMessagesPerTimeslice;
        private System.Windows.Forms.Label labelTimesliceSeconds;
        private System.Windows.Forms.NumericUpDown numericTimesliceSeconds;
        private System.Windows.Forms.CheckBox checkBoxResetOnAbort;
        private System.Windows.Forms.CheckBox checkBoxResetOnTrackingOff;
        private System.Windows.Forms.CheckBox checkBoxResetOnSecondSlew;
    }
}
