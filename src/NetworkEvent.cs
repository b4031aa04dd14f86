namespace ZapyaService
{
    /// <summary>
    /// Network events first, then the commands from OPEN_ICS on; IcsController drops the codes
    /// below OPEN_ICS while it is not monitoring.
    /// </summary>
    public enum NetworkEvent
    {
        NONE,
        DISCONNECT,
        CONNECTED,
        CONNECTEDTOINTERNET,
        ADDED,
        DELETED,
        PROPERTY_CHANGE_CONNECTION,
        DETECT,
        OPEN_ICS,
        CLOSE_ICS,
        START_MONITOR,
        STOP_MONITOR
    }
}
