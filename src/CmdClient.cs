namespace ZapyaService
{
    /// <summary>
    /// The ICS status codes that the client reads.
    /// </summary>
    class CmdClient
    {
        public const int ICS_OPENING = 0;
        public const int ICS_CLOSING = 1;
        public const int ICS_OPEN = 2;
        public const int ICS_CLOSED = 3;
        public const int ICS_FAIL = 4;
        public const int INVALID_CURRENT_CONNECTION = 6;
    }
}
