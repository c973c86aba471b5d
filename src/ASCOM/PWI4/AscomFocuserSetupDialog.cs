using System.Runtime.InteropServices;

namespace ASCOM.PWI4
{
    /// <summary>
    /// The focuser's setup form: the dome's form, whose text already speaks of the focuser.
    /// </summary>
    [ComVisible(false)]
    public class AscomFocuserSetupDialog : AscomDomeSetupDialog
    {
        public AscomFocuserSetupDialog()
        {
            Text = "PWI4 ASCOM Focuser Setup";
        }
    }
}
