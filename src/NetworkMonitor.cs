/*
 * Subscribes one INetworkEvents handler to the Network List Manager's COM connection point.
 * StartMonitor advises the handler that RegEventHandler last stored, so registering must come
 * first, and a handler registered later does not replace the one already subscribed. A non-null
 * connectionPoint marks monitoring as on, and cookie is the token StopMonitor needs to
 * unsubscribe.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using NETWORKLIST;
using loggers;

namespace ZapyaService
{
    /// <summary>
    /// Subscribes the registered handler to the Network List Manager's events while monitoring.
    /// </summary>
    class NetworkMonitor
    {
        private static NetworkMonitor m_Instance = new NetworkMonitor();
        private INetworkEvents eventHandler;
        private IConnectionPoint connectionPoint;
        private int cookie;

        public static NetworkMonitor Instance
        {
            get
            {
                return m_Instance;
            }
        }

        public void RegEventHandler(INetworkEvents handler)
        {
            eventHandler = handler;
        }

        public void StartMonitor()
        {
            // A second start while subscribed returns at once, so the handler is never advised
            // twice.
            if (connectionPoint != null)
            {
                return;
            }
            try
            {
                IConnectionPointContainer container = (IConnectionPointContainer)new NetworkListManager();
                Guid iid = typeof(INetworkEvents).GUID;
                IConnectionPoint cp;
                container.FindConnectionPoint(ref iid, out cp);
                cp.Advise(eventHandler, out cookie);
                connectionPoint = cp;
                loger.Instance.Info("NetworkMonitor started");
            }
            catch (Exception er)
            {
                loger.Instance.Error("StartMonitor error: " + er.ToString());
            }
        }

        public void StopMonitor()
        {
            if (connectionPoint == null)
            {
                return;
            }
            try
            {
                connectionPoint.Unadvise(cookie);
                loger.Instance.Info("NetworkMonitor stopped");
            }
            catch (Exception er)
            {
                loger.Instance.Error("StopMonitor error: " + er.ToString());
            }
            finally
            {
                // The field is cleared even when Unadvise throws, so a later StartMonitor
                // subscribes again.
                connectionPoint = null;
            }
        }
    }
}
