/*
 * A modal setup form that lets the user pick a log level on a five-step slider. The caller sets
 * LoggerLevel before ShowDialog, which moves the slider to the matching step, and reads
 * LoggerLevel back afterwards. OK turns the slider position back into a level and closes the form
 * with DialogResult.OK. Cancel closes it without touching the level.
 */
using System;
using System.Windows.Forms;
using ASCOM.Utilities;
using ASCOM.DeviceInterface;

namespace ASCOM.PWI4
{
    public partial class AscomRotatorSetupDialog : Form
    {
        public AscomRotatorSetupDialog()
        {
            // Builds the designer-made controls, including tsLogLevel, which the LoggerLevel
            // setter writes to, so this must run before that setter is used.
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the log level.
        /// </summary>
        public LoggerLevel LoggerLevel
        {
            get
            {
                return _loggerLevel;
            }
            set
            {
                _loggerLevel = value;
                // Slider steps run from 0 for Trace up to 4 for Error, in the same order as the
                // enum's rising values.
                switch (_loggerLevel)
                {
                    case LoggerLevel.Trace: 
                        tsLogLevel.Value = 0;  
                        break;

                    case LoggerLevel.Debug:
                        tsLogLevel.Value = 1;
                        break;

                    case LoggerLevel.Info:
                        tsLogLevel.Value = 2;
                        break;

                    case LoggerLevel.Warning:
                        tsLogLevel.Value = 3;
                        break;

                    case LoggerLevel.Error:
                        tsLogLevel.Value = 4;
                        break;

                    // Any level outside the five named ones puts the slider on step 0, the Trace
                    // position.
                    default:
                        tsLogLevel.Value = 0;
                        break;
                }
            }
        }

        private LoggerLevel _loggerLevel;

        private void cmdOK_Click(object sender, EventArgs e) // OK button event handler
        {
            // Reads the slider back through the setter, which also keeps the slider in step; a
            // value outside 0-4 leaves LoggerLevel as it was.
            switch (tsLogLevel.Value)
            {
                case 0:
                    LoggerLevel = LoggerLevel.Trace;
                    break;

                case 1:
                    LoggerLevel = LoggerLevel.Debug;
                    break;

                case 2:
                    LoggerLevel = LoggerLevel.Info;
                    break;

                case 3:
                    LoggerLevel = LoggerLevel.Warning;
                    break;

                case 4:
                    LoggerLevel = LoggerLevel.Error;
                    break;
            }

            // Setting DialogResult on a modal form closes it, and ShowDialog returns this value to
            // the caller.
            this.DialogResult = DialogResult.OK;
        }

        private void cmdCancel_Click(object sender, EventArgs e) // Cancel button event handler
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
