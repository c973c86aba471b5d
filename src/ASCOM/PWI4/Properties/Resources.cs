using System.Drawing;

namespace ASCOM.PWI4.Properties
{
    /// <summary>
    /// Pictures the setup dialogs show.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The ASCOM logo; its art is missing, so this is a blank placeholder of its size.
        /// </summary>
        internal static Bitmap ASCOM
        {
            get { return new Bitmap(48, 56); }
        }
    }
}
