// Stand-in for devcon_win7_x64_r.exe (the Windows device console): "enable @<PNP id>" and
// "disable @<PNP id>" set that adapter's ConfigManagerErrorCode in stubs/machine.json (0 enabled,
// 22 disabled). Exit code 0, or 1 when no device matches.
using System;
using System.Linq;
using Stubs;

namespace Devcon
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "enable" && args[0] != "disable"))
            {
                Console.WriteLine("usage: devcon enable|disable @<instance id>");
                return 1;
            }
            string id = args[1].TrimStart('@');
            int code = args[0] == "enable" ? 0 : 22;
            int count = MachineFile.Change(m =>
            {
                var devices = m["Win32_NetworkAdapter"].Where(a => string.Equals((string)a["PNPDeviceID"], id, StringComparison.OrdinalIgnoreCase)).ToList();
                devices.ForEach(a => a["ConfigManagerErrorCode"] = code);
                return devices.Count;
            });
            if (count == 0)
            {
                Console.WriteLine("No matching devices found.");
                return 1;
            }
            Console.WriteLine(id + ": " + (code == 0 ? "Enabled" : "Disabled"));
            Console.WriteLine(count + " device(s) " + args[0] + "d.");
            return 0;
        }
    }
}
