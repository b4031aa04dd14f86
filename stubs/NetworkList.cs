// Stand-in for the Network List Manager (NETWORKLIST): a connection for each enabled adapter of
// stubs/machine.json that has a network, and a connection point that keeps the INetworkEvents
// subscribers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Stubs;

namespace NETWORKLIST
{
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0,
        NLM_CONNECTIVITY_IPV4_NOTRAFFIC = 0x1,
        NLM_CONNECTIVITY_IPV6_NOTRAFFIC = 0x2,
        NLM_CONNECTIVITY_IPV4_SUBNET = 0x10,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_SUBNET = 0x100,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    public enum NLM_NETWORK_PROPERTY_CHANGE
    {
        NLM_NETWORK_PROPERTY_CHANGE_CONNECTION = 0x1,
        NLM_NETWORK_PROPERTY_CHANGE_ICON = 0x4
    }

    [Guid("DCB00004-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkEvents
    {
        void NetworkAdded(Guid networkId);
        void NetworkDeleted(Guid networkId);
        void NetworkConnectivityChanged(Guid networkId, NLM_CONNECTIVITY newConnectivity);
        void NetworkPropertyChanged(Guid networkId, NLM_NETWORK_PROPERTY_CHANGE Flags);
    }

    public interface INetwork
    {
        string GetName();
        Guid GetNetworkId();
    }

    public interface INetworkConnection
    {
        bool IsConnected { get; }
        bool IsConnectedToInternet { get; }
        Guid GetAdapterId();
        INetwork GetNetwork();
    }

    internal class NetworkConnection : INetworkConnection, INetwork
    {
        private readonly string adapterId;

        public NetworkConnection(string adapterId)
        {
            this.adapterId = adapterId;
        }

        private int Connectivity
        {
            get { return (int)MachineFile.Adapter(adapterId)["Connectivity"]; }
        }

        public bool IsConnected
        {
            get { return Connectivity != (int)NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED; }
        }

        public bool IsConnectedToInternet
        {
            get { return (Connectivity & (int)(NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET)) != 0; }
        }

        public Guid GetAdapterId()
        {
            return new Guid(adapterId);
        }

        public INetwork GetNetwork()
        {
            // Each connection is its own network here, so two adapters never share one network as
            // they can under the Network List Manager.
            return this;
        }

        public string GetName()
        {
            return (string)MachineFile.Adapter(adapterId)["NetworkName"];
        }

        public Guid GetNetworkId()
        {
            return new Guid((string)MachineFile.Adapter(adapterId)["NetworkId"]);
        }
    }

    /// <summary>
    /// One connection point for the whole machine, as the Network List Manager is a system service.
    /// </summary>
    internal class NetworkEventsConnectionPoint : IConnectionPoint
    {
        internal static readonly NetworkEventsConnectionPoint Machine = new NetworkEventsConnectionPoint();
        private readonly Dictionary<int, INetworkEvents> subscribers = new Dictionary<int, INetworkEvents>();
        private int nextCookie = 1;

        /// <summary>
        /// Subscribers are only stored. Nothing in this stub ever calls them, unlike the Network
        /// List Manager, which calls INetworkEvents sinks when networks change.
        /// </summary>
        public void Advise(object pUnkSink, out int pdwCookie)
        {
            lock (subscribers)
            {
                pdwCookie = nextCookie++;
                subscribers.Add(pdwCookie, (INetworkEvents)pUnkSink);
            }
        }

        public void Unadvise(int dwCookie)
        {
            lock (subscribers)
            {
                if (!subscribers.Remove(dwCookie))
                {
                    throw new ArgumentException("no subscriber with this cookie");
                }
            }
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = typeof(INetworkEvents).GUID;
        }

        /// <summary>
        /// Throws in this stub, where the real connection point returns its container.
        /// </summary>
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws in this stub, where the real connection point enumerates its subscribers.
        /// </summary>
        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotImplementedException();
        }
    }

    public class NetworkListManager : IConnectionPointContainer
    {
        public IEnumerable GetNetworkConnections()
        {
            return MachineFile.Adapters()
                .Where(a => a["NetworkId"] != null && MachineFile.Enabled(a))
                .Select(a => new NetworkConnection((string)a["GUID"]))
                .ToList();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(INetworkEvents).GUID)
            {
                throw new COMException("no such connection point", unchecked((int)0x80040200));
            }
            ppCP = NetworkEventsConnectionPoint.Machine;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            // Throws in this stub, where the real manager enumerates its connection points.
            throw new NotImplementedException();
        }
    }
}
