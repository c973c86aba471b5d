using ASCOM.PWI4;

namespace PWLib.Apps
{
    /// <summary>
    /// The application's one connection to PWI4, as the mirror cover client uses it.
    /// </summary>
    static class AppController
    {
        public static Pwi4Comm Instance { get; } = new Pwi4Comm(new Logger("ASCOM Mirror Cover Log"));
    }
}
