namespace ASCOM.PWI4
{
    partial class AscomRotatorSetupDialog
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
            this.labelLogLevel = new System.Windows.Forms.Label();
            this.tsLogLevel = new System.Windows.Forms.TrackBar();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.tsLogLevel)).BeginInit();
            this.SuspendLayout();
            // 
            // labelLogLevel
            // 
            this.labelLogLevel.Location = new System.Drawing.Point(12, 9);
            this.labelLogLevel.Name = "labelLogLevel";
            this.labelLogLevel.Size = new System.Drawing.Size(276, 17);
            this.labelLogLevel.TabIndex = 0;
            this.labelLogLevel.Text = "Log level, from Trace to Error";
            // 
            // tsLogLevel
            // 
            this.tsLogLevel.LargeChange = 1;
            this.tsLogLevel.Location = new System.Drawing.Point(12, 29);
            this.tsLogLevel.Maximum = 4;
            this.tsLogLevel.Minimum = 0;
            this.tsLogLevel.Name = "tsLogLevel";
            this.tsLogLevel.Size = new System.Drawing.Size(276, 45);
            this.tsLogLevel.TabIndex = 1;
            // 
            // cmdOK
            // 
            this.cmdOK.Location = new System.Drawing.Point(164, 84);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(59, 24);
            this.cmdOK.TabIndex = 2;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Location = new System.Drawing.Point(229, 84);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(59, 24);
            this.cmdCancel.TabIndex = 3;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // AscomRotatorSetupDialog
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(300, 120);
            this.Controls.Add(this.labelLogLevel);
            this.Controls.Add(this.tsLogLevel);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.cmdCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AscomRotatorSetupDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PWI4 ASCOM Rotator Setup";
            ((System.ComponentModel.ISupportInitialize)(this.tsLogLevel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelLogLevel;
        private System.Windows.Forms.TrackBar tsLogLevel;
        protected System.Windows.Forms.Button cmdOK;
        protected System.Windows.Forms.Button cmdCancel;
    }
}
