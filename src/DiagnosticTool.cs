using loggers;

namespace ZapyaService
{
    static class DiagnosticTool
    {
        /// <summary>
        /// Starts what sharing needs: the ICS service and the DHCP server.
        /// </summary>
        public static bool InitializeIcsEnvLite()
        {
            if (!IcsService.StartService())
            {
                loger.Instance.Error("InitializeIcsEnvLite: ics service not started");
                return false;
            }
            if (!DhcpService.Start())
            {
                loger.Instance.Error("InitializeIcsEnvLite: dhcp service not started");
                return false;
            }
            return true;
        }
    }
}
