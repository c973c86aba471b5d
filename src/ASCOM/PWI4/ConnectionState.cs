namespace ASCOM.PWI4
{
    /// <summary>
    /// A driver's link to PWI4. LostConnection is left after a failed request, until the client
    /// sets Connected to true again.
    /// </summary>
    enum ConnectionState
    {
        Disconnected,
        Connected,
        LostConnection
    }
}
