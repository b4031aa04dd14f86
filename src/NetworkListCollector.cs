using System;
using System.Collections.Generic;
using NETWORKLIST;

namespace ZapyaService
{
    /// <summary>
    /// The Network List Manager's connections by adapter id, collected once per instance.
    /// </summary>
    class NetworkListCollector
    {
        private Dictionary<Guid, INetworkConnection> connections = new Dictionary<Guid, INetworkConnection>();

        /// <summary>
        /// Lazy singleton like IcsManager's: a failing constructor is logged and null is returned.
        /// </summary>
        public static NetworkListCollector Instance
        {
            get
            {
                if (collector == null)
                {
                    try
                    {
                        collector = new NetworkListCollector();
                    }
                    catch (Exception er)
                    {
                        loggers.loger.Instance.Error("NetworkListCollector Instance: " + er.ToString());
                    }
                }
                return collector;
            }
        }
        private static NetworkListCollector collector = null;

        protected NetworkListCollector()
        {
            NetworkListManager nlm = new NetworkListManager();
            foreach (INetworkConnection conn in nlm.GetNetworkConnections())
            {
                connections[conn.GetAdapterId()] = conn;
            }
        }

        /// <summary>
        /// Returns null when the adapter has no connection.
        /// </summary>
        public INetworkConnection GetConnection(Guid adapterId)
        {
            INetworkConnection conn = null;
            connections.TryGetValue(adapterId, out conn);
            return conn;
        }

        /// <summary>
        /// Drops the singleton so the next Instance access collects the connections again.
        /// </summary>
        public void Close()
        {
            collector = null;
        }
    }
}
