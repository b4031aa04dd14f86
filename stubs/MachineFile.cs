// Stand-in helper: reads and writes stubs/machine.json, the Windows machine that the stand-ins
// pretend to be. Every query reads the file and every change writes it back, so the service and
// the devcon stand-in (another process) see one state.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class MachineFile
    {
        private static readonly object fileLock = new object();

        public static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(MachineFile).Assembly.Location), "machine.json"); }
        }

        public static JObject Load()
        {
            lock (fileLock)
            {
                return JObject.Parse(File.ReadAllText(FilePath));
            }
        }

        public static JObject[] Adapters()
        {
            return Load()["Win32_NetworkAdapter"].OfType<JObject>().ToArray();
        }

        public static JObject Adapter(string guid)
        {
            return Adapters().FirstOrDefault(a => new Guid((string)a["GUID"]).Equals(new Guid(guid)));
        }

        /// <summary>
        /// Applies the change to the whole machine and writes it back.
        /// </summary>
        public static T Change<T>(Func<JObject, T> change)
        {
            lock (fileLock)
            {
                JObject machine = JObject.Parse(File.ReadAllText(FilePath));
                T result = change(machine);
                File.WriteAllText(FilePath, machine.ToString());
                return result;
            }
        }

        /// <summary>
        /// Applies the change to the adapter with that GUID and writes it back.
        /// </summary>
        public static T ChangeAdapter<T>(string guid, Func<JObject, T> change)
        {
            return Change(machine => change(machine["Win32_NetworkAdapter"].OfType<JObject>()
                .First(a => new Guid((string)a["GUID"]).Equals(new Guid(guid)))));
        }

        /// <summary>
        /// Enabled means ConfigManagerErrorCode 0, as in WMI.
        /// </summary>
        public static bool Enabled(JObject adapter)
        {
            return (int)adapter["ConfigManagerErrorCode"] == 0;
        }
    }
}
