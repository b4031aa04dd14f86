// Stand-in for System.Management (WMI) over stubs/machine.json: Win32_NetworkAdapter,
// Win32_NetworkAdapterConfiguration (the same adapters, SettingID being the adapter's GUID) and
// Win32_Processor, and the configuration methods EnableStatic, SetGateways,
// SetDNSServerSearchOrder and EnableDHCP with WMI's return values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Stubs;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                // An unknown property gives null in this stub, unlike System.Management, which
                // throws a ManagementException.
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set { properties[propertyName] = value; }
        }
    }

    /// <summary>
    /// A snapshot of one instance, taken when it was queried; its methods change the machine.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, JObject instance)
        {
            foreach (JProperty p in instance.Properties())
            {
                this[p.Name] = ToWmiValue(p.Value);
            }
            if (className == "Win32_NetworkAdapterConfiguration")
            {
                this["SettingID"] = this["GUID"];
            }
        }

        private static object ToWmiValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer: return (UInt32)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Array: return token.Select(t => (string)t).ToArray();
                case JTokenType.String: return (string)token;
                default: return null;
            }
        }

        /// <summary>
        /// Gives an empty bag for any method name, unlike System.Management, which gives an object
        /// holding the in-parameters that method declares.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["returnValue"] = MachineFile.ChangeAdapter((string)this["GUID"], a => Invoke(a, methodName, inParameters));
            return result;
        }

        /// <summary>
        /// The args array is ignored in this stub; System.Management copies it into the method's
        /// in-parameters.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return MachineFile.ChangeAdapter((string)this["GUID"], a => Invoke(a, methodName, new ManagementBaseObject()));
        }

        private static bool AllAddresses(string[] values)
        {
            IPAddress ip;
            return values != null && values.All(v => IPAddress.TryParse(v, out ip));
        }

        private static UInt32 Invoke(JObject adapter, string methodName, ManagementBaseObject p)
        {
            if (!(bool)adapter["IPEnabled"])
            {
                return 84; // IP not enabled on adapter
            }
            switch (methodName)
            {
                case "EnableStatic":
                    string[] ips = (string[])p["IPAddress"];
                    string[] masks = (string[])p["SubnetMask"];
                    if (!AllAddresses(ips) || ips.Length == 0)
                    {
                        return 70; // invalid IP address
                    }
                    if (!AllAddresses(masks) || masks.Length != ips.Length)
                    {
                        return 66; // invalid subnet mask
                    }
                    adapter["IPAddress"] = new JArray(ips);
                    adapter["IPSubnet"] = new JArray(masks);
                    adapter["DHCPEnabled"] = false;
                    return 0;
                case "SetGateways":
                    string[] gateways = (string[])p["DefaultIPGateway"];
                    if (!AllAddresses(gateways))
                    {
                        return 67; // invalid gateway IP address
                    }
                    adapter["DefaultIPGateway"] = new JArray(gateways);
                    return 0;
                case "SetDNSServerSearchOrder":
                    string[] servers = (string[])p["DNSServerSearchOrder"];
                    if (!AllAddresses(servers))
                    {
                        return 70;
                    }
                    adapter["DNSServerSearchOrder"] = new JArray(servers);
                    return 0;
                case "EnableDHCP":
                    adapter["DHCPEnabled"] = true;
                    return 0;
            }
            throw new NotSupportedException(methodName);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(string className)
        {
            string source = className == "Win32_NetworkAdapterConfiguration" ? "Win32_NetworkAdapter" : className;
            JToken instances = MachineFile.Load()[source] ?? new JArray();
            objects = instances.OfType<JObject>().Select(o => new ManagementObject(className, o)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Holds no system resources here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(className);
        }

        public void Dispose()
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; private set; }

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        /// <summary>
        /// The scope is ignored, and Get keeps only the class name after FROM, so a WHERE clause
        /// filters nothing, unlike WMI.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Regex.Match(query.QueryString, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
        }

        public void Dispose()
        {
        }
    }
}
