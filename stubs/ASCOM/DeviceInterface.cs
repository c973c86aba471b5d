// Stands in for the ASCOM Platform's device interfaces: the drivers implement them, and clients
// reach their members by name, so they hold no members here.
namespace ASCOM.DeviceInterface
{
    public interface ITelescopeV3 { }
    public interface IFocuserV2 { }
    public interface IRotatorV2 { }
    public interface IDomeV2 { }
    public interface ICoverCalibratorV1 { }
    public interface IAxisRates { }
    public interface IRate { }
    public interface ITrackingRates { }

    public enum TelescopeAxes { axisPrimary = 0, axisSecondary = 1, axisTertiary = 2 }
    public enum GuideDirections { guideNorth = 0, guideSouth = 1, guideEast = 2, guideWest = 3 }
    public enum DriveRates { driveSidereal = 0, driveLunar = 1, driveSolar = 2, driveKing = 3 }
    public enum PierSide { pierEast = 0 }
    public enum AlignmentModes { algAltAz = 0, algPolar = 1, algGermanPolar = 2 }
    public enum EquatorialCoordinateType { equTopocentric }
    public enum ShutterState { shutterOpen = 0, shutterClosed = 1, shutterOpening = 2, shutterClosing = 3, shutterError = 4 }
    public enum CoverStatus { Closed = 1, Moving = 2, Open = 3, Unknown = 4, Error = 5 }
    public enum CalibratorStatus { NotPresent = 0 }
}
