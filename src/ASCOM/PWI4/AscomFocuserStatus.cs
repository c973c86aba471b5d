namespace ASCOM.PWI4 {
    /// <summary>
    /// A snapshot of one PWI4 focuser status read. Every flag defaults to false and every number to 0.
    /// </summary>
    internal class AscomFocuserStatus {
        public bool IsPwi4ConnectedToFocuser = false;
        public bool IsEnabled                = false;
        public bool IsMoving                 = false;

        public double Position               = 0;
    }
}
