namespace ASCOM.PWI4
{
    /// <summary>
    /// Settings for the ASCOM Rotator driver for PWI4.
    /// </summary>
    class AscomRotatorConfig {
        /// <summary>
        /// Resolved against the PWI4 settings folder that Rotator.ReadConfig sets.
        /// </summary>
        public const string Filename = "AscomRotator.cfg";

        public static class Key
        {
            public const string LogLevel = "LoggerLevel";
        }
    }
}
