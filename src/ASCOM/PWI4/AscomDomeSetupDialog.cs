/*
 * Dialog for choosing how much detail the driver logs. The caller sets LoggerLevel before showing
 * the form and reads it back after OK. Clicking the logo opens the ASCOM standards site in the
 * browser.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ASCOM.PWI4
{
    /// <summary>
    /// Form for setting the driver's ASCOM Profile (saved on the driver end).
    /// </summary>
    [ComVisible(false)]
    public partial class AscomDomeSetupDialog : Form
    {
        public AscomDomeSetupDialog()
        {
            InitializeComponent();
        }

        internal LoggerLevel LoggerLevel
        {
            get
            {
                // Trace is the fallback when no radio button is checked.
                var level = LoggerLevel.Trace;
                if (radioButtonError.Checked)
                {
                    level = LoggerLevel.Error;
                }
                else if (radioButtonInfo.Checked)
                {
                    level = LoggerLevel.Info;
                }
                else
                {
                    level = LoggerLevel.Trace;
                }
                return level;
            }
            set
            {
                // Levels are bucketed by their ordering: anything at or above Error checks Error,
                // anything from Info up to Error checks Info, and lower values check Trace, so a
                // level between Info and Error reads back as Info.
                if (value >= LoggerLevel.Error)
                {
                    radioButtonError.Checked = true;
                }
                else if (value >= LoggerLevel.Info)
                {
                    radioButtonInfo.Checked = true;
                }
                else
                {
                    radioButtonTrace.Checked = true;
                }
            }
        }

        #region ASCOM integration

        private void BrowseToAscom(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://ascom-standards.org/");
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // Only this one Win32 error code is shown to the user; other Win32Exceptions from
                // starting the browser are ignored.
                if (noBrowser.ErrorCode == -2147467259)
                    MessageBox.Show(noBrowser.Message);
            }
            catch (System.Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }

        #endregion
    }
}
