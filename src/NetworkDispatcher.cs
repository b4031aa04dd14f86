/*
 * Receives Network List Manager callbacks through INetworkEvents and turns each one into a
 * NetworkEventArgs raised on the single handler given at construction. Connectivity changes become
 * DISCONNECT, CONNECTEDTOINTERNET or CONNECTED. Additions and deletions map directly. Property
 * changes are forwarded only for the connection flag. Every callback is also logged.
 */
using System;
using System.Text;


using NETWORKLIST;
using loggers;

namespace ZapyaService
{
    public class NetworkEventArgs : EventArgs
    {
        public Guid nwId;
        public NetworkEvent code;
        public NetworkEventArgs(Guid id, NetworkEvent e)
        {
            nwId = id;
            code = e;
        }
    }

    class NetworkDispatcher : INetworkEvents
    {
        /// <summary>
        /// The event is private, so the constructor's handler is its only subscriber.
        /// </summary>
        private event EventHandler<NetworkEventArgs> NetworkEventHandler;

        public NetworkDispatcher(EventHandler<NetworkEventArgs> h)
        {
            if (h == null)
            {
                throw new System.ArgumentNullException();
            }
            this.NetworkEventHandler += h;
        }

        private void NewEvent(NetworkEventArgs e)
        {
            if (NetworkEventHandler != null)
            {
                // Handlers run synchronously on the thread that delivered the callback.
                NetworkEventHandler(this, e);
            }
        }

        private bool IsConnectedToInternet(NLM_CONNECTIVITY newConnectivity)
        {
            // Either the IPv4 or the IPv6 internet bit is enough, so a network that reaches the
            // internet over only one protocol still counts.
            if (((int)newConnectivity & (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) == (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET
                || ((int)newConnectivity & (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET) == (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET)
            {
                return true;
            }
            return false;
        }

        private bool IsConnected(NLM_CONNECTIVITY newConnectivity)
        {
            // Only the exact disconnected value gives false; any other combination, even one
            // showing only no-traffic flags, counts as connected.
            if (newConnectivity == NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED)
            {
                return false;
            }
            return true;
        }

        protected string ConnectivityToString(string name, NLM_CONNECTIVITY newConnectivity)
        {
            string s = "";
            StringBuilder sb = new StringBuilder();
            if(newConnectivity == NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED)
            {
                return name + " connectivity changed : " + (NLM_CONNECTIVITY)newConnectivity;
            }

            // Names every enum member whose bits all appear in the value. DISCONNECTED is excluded
            // because its value of 0 passes that bit test for any input. Example: IPV4_NOTRAFFIC
            // together with IPV6_INTERNET produces both names, each followed by " | ", which
            // leaves a trailing separator.
            foreach (int i in Enum.GetValues(typeof(NLM_CONNECTIVITY)))
            {
                if ((i & (int)newConnectivity) == i && i != (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED)
                {
                    s += Enum.GetName(typeof(NLM_CONNECTIVITY), i);
                    s += " | ";
                }
            }
            sb.AppendFormat("{0:s} connectivity changed : {1:s}", name, s);
            return sb.ToString();
        }

        #region ====> INetworkEvents
        public void NetworkConnectivityChanged(Guid nwId, NLM_CONNECTIVITY newConnectivity)
        {
            loger.Instance.Info(ConnectivityToString(nwId.ToString(), newConnectivity));
            // Checked in this order: disconnection first, then internet reach, and otherwise plain
            // connected.
            if (!IsConnected(newConnectivity))
            {
                loger.Instance.Info(nwId + " : disconnect");
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.DISCONNECT));
                return;
            }
            if (IsConnectedToInternet(newConnectivity))
            {
                loger.Instance.Info(nwId + " : connecttointernet");
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.CONNECTEDTOINTERNET));
                return;
            }
            loger.Instance.Info(nwId + " : connect");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.CONNECTED));
        }

        public void NetworkAdded(Guid nwId)
        {
            loger.Instance.Info(nwId + " : added");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.ADDED));
        }

        public void NetworkDeleted(Guid nwId)
        {
            loger.Instance.Info(nwId + " : deleted");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.DELETED));
        }

        public void NetworkPropertyChanged(Guid nwId, NLM_NETWORK_PROPERTY_CHANGE flag)
        {
            loger.Instance.Info(nwId + " property changed : " + (NLM_NETWORK_PROPERTY_CHANGE)flag);

            // This is an exact equality test, so a change that sets the connection flag together
            // with other flags is not forwarded.
            if (flag == NLM_NETWORK_PROPERTY_CHANGE.NLM_NETWORK_PROPERTY_CHANGE_CONNECTION)
            {
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.PROPERTY_CHANGE_CONNECTION));
            }
        }

        #endregion
    }
}
