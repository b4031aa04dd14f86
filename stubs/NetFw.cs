// Stand-in for the Windows Firewall COM library (NetFwTypeLib): the rules (INetFwPolicy2, Vista
// and later) and the globally open ports (INetFwMgr, XP), kept in memory for the process.
using System.Collections.Generic;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_UDP = 17
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable<INetFwRule>
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwOpenPorts : IEnumerable<INetFwOpenPort>
    {
        void Add(INetFwOpenPort port);
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    /// <summary>
    /// A new rule starts with Protocol 0 and Direction 0 here, while the firewall's own rule object
    /// starts with any protocol and inbound; a caller that sets both sees no difference.
    /// </summary>
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwOpenPort : INetFwOpenPort
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        public bool Enabled { get; set; }
    }

    internal class RuleList : List<INetFwRule>, INetFwRules
    {
        public void Remove(string name)
        {
            lock (this)
            {
                RemoveAll(r => r.Name == name);
            }
        }

        public new void Add(INetFwRule rule)
        {
            lock (this)
            {
                base.Add(rule);
            }
        }
    }

    internal class OpenPortList : List<INetFwOpenPort>, INetFwOpenPorts, INetFwProfile, INetFwPolicy
    {
        public INetFwOpenPorts GloballyOpenPorts { get { return this; } }
        public INetFwProfile CurrentProfile { get { return this; } }

        public void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol)
        {
            lock (this)
            {
                RemoveAll(p => p.Port == portNumber && p.Protocol == ipProtocol);
            }
        }

        public new void Add(INetFwOpenPort port)
        {
            lock (this)
            {
                // Windows keeps one open port per number and protocol.
                Remove(port.Port, port.Protocol);
                base.Add(port);
            }
        }
    }

    public class NetFwPolicy2 : INetFwPolicy2
    {
        private static readonly RuleList rules = new RuleList();

        public INetFwRules Rules { get { return rules; } }
    }

    public class NetFwMgr : INetFwMgr
    {
        private static readonly OpenPortList ports = new OpenPortList();

        public INetFwPolicy LocalPolicy { get { return ports; } }
    }
}
