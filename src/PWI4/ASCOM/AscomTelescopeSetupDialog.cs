/*
 * Exposes the telescope's extra settings as typed properties that read and write the controls
 * directly, so a caller sets them before showing the form and reads them afterwards.
 * InitializeComponent adds these controls and moves the inherited OK and Cancel buttons below
 * them.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM.PWI4;

namespace PWI4.ASCOM
{
    /// <summary>
    /// The telescope's setup form: the rotator's log level slider, OK and Cancel, with the
    /// telescope's rate limiting and rate reset settings below.
    /// </summary>
    [ComVisible(false)]
    public partial class AscomTelescopeSetupDialog : AscomRotatorSetupDialog
    {
        public AscomTelescopeSetupDialog()
        {
            InitializeComponent();
        }

        public bool LogRateLimitingEnabled
        {
            get { return checkBoxRateLimiting.Checked; }
            set { checkBoxRateLimiting.Checked = value; }
        }

        public int RateLimitMessagesPerTimeslice
        {
            // The control holds a decimal, and the cast drops any fraction; setting a value
            // outside 0 to 100000 makes NumericUpDown throw ArgumentOutOfRangeException.
            get { return (int)numericMessagesPerTimeslice.Value; }
            set { numericMessagesPerTimeslice.Value = value; }
        }

        public double RateLimitTimesliceSeconds
        {
            get { return (double)numericTimesliceSeconds.Value; }
            set { numericTimesliceSeconds.Value = (decimal)value; }
        }

        public bool ResetRatesOnAbortSlew
        {
            get { return checkBoxResetOnAbort.Checked; }
            set { checkBoxResetOnAbort.Checked = value; }
        }

        public bool ResetRatesOnTrackingOff
        {
            get { return checkBoxResetOnTrackingOff.Checked; }
            set { checkBoxResetOnTrackingOff.Checked = value; }
        }

        public bool ResetRatesOnSecondSlew
        {
            get { return checkBoxResetOnSecondSlew.Checked; }
            set { checkBoxResetOnSecondSlew.Checked = value; }
        }
    }
}
