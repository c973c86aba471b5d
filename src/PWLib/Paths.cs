using System;
using System.IO;

namespace PWLib
{
    /// <summary>
    /// Folders of the PWI4 installation in the user's Personal folder.
    /// </summary>
    public class Paths
    {
        public static class Pwi4
        {
            /// <summary>
            /// The settings folder, beside the Logs folder that the drivers' Logger writes.
            /// </summary>
            public static string Settings
            {
                get
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZenbeTro Instruments", "PWI4", "Settings");
                }
            }
        }
    }
}
