/*
 * Starts, stops and reports on the Windows Internet Connection Sharing service, which it finds
 * among the installed services by the service name "SharedAccess".
 */
using System;
using System.Linq;
using System.ServiceProcess;
using loggers;

namespace ZapyaService
{
    class IcsService
    {
        private static ServiceController GetIcsService()
        {
            // Returns null when no installed service has this name. In StartService and
            // StopService, the exception this causes, like a 30-second WaitForStatus timeout, is
            // logged and turned into false.
            ServiceController ics = ServiceController.GetServices().Where(s => s.ServiceName == "SharedAccess").FirstOrDefault();
            return ics;
        }

        public static bool StartService()
        {
            bool result = true;
            try
            {
                ServiceController ics = GetIcsService();
                // A service that is already running counts as success without a start request.
                if (ics.Status != ServiceControllerStatus.Running)
                {
                    ics.Start();
                    ics.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
            }
            catch (Exception er)
            {
                loger.Instance.Error(er.Message);
                result = false;
            }
            return result;
        }

        public static bool StopService()
        {
            loger.Instance.Debug("***** Stop ics service");
            bool result = true;
            try
            {
                ServiceController ics = GetIcsService();
                // Unlike StartService, this returns false for an already stopped service or one
                // that does not accept a stop.
                if (ics.Status != ServiceControllerStatus.Stopped && ics.CanStop)
                {
                    ics.Stop();
                    ics.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                }
                else
                {
                    result = false;
                }

            }
            catch (Exception er)
            {
                loger.Instance.Error(er.Message);
                result = false;
            }
            return result;
        }

        public static ServiceControllerStatus IcsServiceStatus()
        {
            // No exception is caught here, so a failed lookup or status query reaches the caller.
            ServiceController ics = GetIcsService();
            return ics.Status;
        }
        public static bool IsRunning()
        {
            return (IcsServiceStatus() == ServiceControllerStatus.Running);
        }
    }
}
