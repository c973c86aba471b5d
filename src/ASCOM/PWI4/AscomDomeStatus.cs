/*
 * Holds one snapshot of dome state as public fields, with every flag starting false and both
 * numbers zero; Clone returns a shallow copy of all of them.
 */
namespace ASCOM.PWI4 {
    internal class AscomDomeStatus {
        public AscomDomeStatus Clone() {
            return (AscomDomeStatus)this.MemberwiseClone();
        }

        public bool IsPwi4ConnectedToDome = false;
        public bool IsShutterEnabled      = false;
        public bool IsRotationEnabled     = false;
        public bool IsFollowingMount      = false;
        public bool IsShutterClosed       = false;
        public bool IsShutterOpen         = false;
        public bool IsShutterMoving       = false;
        public bool IsRotationMoving      = false;

        public double ShutterPosition     = 0;
        public double RotationAzimuth     = 0;
    }
}
