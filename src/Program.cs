/*
 * Hands a ZapyaWinService to the Service Control Manager, which calls OnStart and OnStop to start
 * and stop the command server.
 */
using System.ServiceProcess;

namespace ZapyaService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ZapyaWinService());
        }
    }

    /// <summary>
    /// The Windows service: it runs the command server while started.
    /// </summary>
    class ZapyaWinService : ServiceBase
    {
        private CmdServer cmdServer = new CmdServer();

        public ZapyaWinService()
        {
            // The service's name is taken from CmdServer.
            this.ServiceName = CmdServer.SERVICE_NAME;
        }

        protected override void OnStart(string[] args)
        {
            cmdServer.Start();
        }

        protected override void OnStop()
        {
            cmdServer.Stop();
        }
    }
}
