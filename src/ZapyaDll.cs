using System.Runtime.InteropServices;

namespace ZapyaService
{
    /// <summary>
    /// The product's native helper ZapyaDLL.dll (it writes ZapyaDLL.log). Its OpenICS export
    /// shares the public and the private connection given by name. Callers catch its absence.
    /// </summary>
    static class ZapyaDll
    {
        public delegate int OpenICSDelegate(string publicName, string privateName);

        [DllImport("ZapyaDLL.dll", EntryPoint = "OpenICS", CharSet = CharSet.Unicode)]
        private static extern int OpenICS(string publicName, string privateName);

        public static readonly OpenICSDelegate OpenICSNative = OpenICS;
    }
}
