// Stand-in for the product's installer helper (the real one also configures IIS, which is not available here), used to try and test the service on this machine.
using System;
using Microsoft.Win32;

namespace Torritix.Services.PHome.CustomInstallActions
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "configureSecureUI")
            {
                return 0;
            }
            if (args.Length == 0 || args[0] != "install" || Array.Exists(args, a => a != "install" && a.IndexOf('=') < 1))
            {
                Console.Error.WriteLine("Usage: Torritix.Services.PHome.CustomInstallActions.exe configureSecureUI | install Name=Value ...");
                return 1;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix\Torritix Integrated Support"))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    int split = args[i].IndexOf('=');
                    key.SetValue(args[i].Substring(0, split), args[i].Substring(split + 1));
                }
            }
            return 0;
        }
    }
}
