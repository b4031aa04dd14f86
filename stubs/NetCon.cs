// Stand-in for the Internet Connection Sharing COM library (NETCONLib): one connection for each
// adapter of stubs/machine.json, with its properties and its sharing configuration.
using System.Collections;
using System.Linq;
using Stubs;

namespace NETCONLib
{
    public enum tagNETCON_MEDIATYPE
    {
        NCM_NONE = 0,
        NCM_LAN = 3
    }

    public enum tagSHARINGCONNECTIONTYPE
    {
        ICSSHARINGTYPE_PUBLIC = 0,
        ICSSHARINGTYPE_PRIVATE = 1
    }

    public interface INetConnection
    {
    }

    public interface INetConnectionProps
    {
        string Guid { get; }
        string Name { get; }
        tagNETCON_MEDIATYPE MediaType { get; }
    }

    public interface INetSharingConfiguration
    {
        bool SharingEnabled { get; }
        tagSHARINGCONNECTIONTYPE SharingConnectionType { get; }
        void EnableSharing(tagSHARINGCONNECTIONTYPE Type);
        void DisableSharing();
    }

    public interface INetSharingEveryConnectionCollection : IEnumerable
    {
    }

    internal class NetConnection : INetConnection, INetConnectionProps, INetSharingConfiguration
    {
        private readonly string guid;

        public NetConnection(string guid)
        {
            this.guid = guid;
        }

        public string Guid { get { return guid; } }
        public string Name { get { return (string)MachineFile.Adapter(guid)["NetConnectionID"]; } }
        /// <summary>
        /// Every connection reports NCM_LAN here, whatever the adapter, whereas the real property
        /// gives each connection's own media type.
        /// </summary>
        public tagNETCON_MEDIATYPE MediaType { get { return tagNETCON_MEDIATYPE.NCM_LAN; } }
        public bool SharingEnabled { get { return (bool)MachineFile.Adapter(guid)["SharingEnabled"]; } }

        public tagSHARINGCONNECTIONTYPE SharingConnectionType
        {
            get { return (tagSHARINGCONNECTIONTYPE)(int)MachineFile.Adapter(guid)["SharingConnectionType"]; }
        }

        public void EnableSharing(tagSHARINGCONNECTIONTYPE Type)
        {
            MachineFile.ChangeAdapter(guid, a =>
            {
                a["SharingConnectionType"] = (int)Type;
                return a["SharingEnabled"] = true;
            });
        }

        public void DisableSharing()
        {
            MachineFile.ChangeAdapter(guid, a => a["SharingEnabled"] = false);
        }
    }

    internal class EveryConnectionCollection : INetSharingEveryConnectionCollection
    {
        public IEnumerator GetEnumerator()
        {
            return MachineFile.Adapters().Select(a => new NetConnection((string)a["GUID"])).GetEnumerator();
        }
    }

    public class NetSharingManager
    {
        public INetSharingEveryConnectionCollection EnumEveryConnection
        {
            get { return new EveryConnectionCollection(); }
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection)
        {
            return (NetConnection)pNetConnection;
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection)
        {
            return (NetConnection)pNetConnection;
        }
    }
}
