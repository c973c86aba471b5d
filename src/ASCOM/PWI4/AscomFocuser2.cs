/*
 * A second COM-registered focuser that inherits all behavior from Focuser, giving only its own
 * driver ID and a different server base URL.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

using PWLib;
using PWLib.Config;

namespace ASCOM.PWI4
{
    [Guid("EA09E947-FDF4-47E6-827C-BB0A022D26B6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ASCOM.PWI4_2.Focuser")]
    [ComVisible(true)]
    public class AscomFocuser2 : Focuser
    {
        /// <summary>
        /// new hides the base constant, so code that names Focuser.DriverID still gets the base
        /// value.
        /// </summary>
        internal new const string DriverID = "ASCOM.PWI4_2.Focuser";

        protected override string ServerUrlBase { get => "http://localhost:8221/"; }
    }
}
