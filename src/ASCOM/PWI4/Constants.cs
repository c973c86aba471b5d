using System;

namespace ASCOM.PWI4
{
    /// <summary>
    /// The marker must be text that no real log message ends with, because Logger strips it and
    /// records a file position whenever a line ends with it.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// Range of the rotator, 0-360 degrees.
        /// </summary>
        public const double RotatorRange = 360;   

        /// <summary>
        /// Degrees in one arcsecond.
        /// </summary>
        public const double DegreesPerArcSecond = 1.0 / 3600.0;

        /// <summary>
        /// Marker at the end of a log message whose file position is to be recorded after writing.
        /// </summary>
        public const string LoggerRecord_RecordPositionAfterWriting = "$!$!$!$";
    }
}
