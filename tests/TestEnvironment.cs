/*
 * Builds one shared, isolated environment for the service tests: a fresh temp root holding the
 * registry, OME folder and logs, a support-server stub on a free loopback port, and registry
 * values that point the service at them. The static constructor runs once, on first use of any
 * member, so all tests share the same server and folders. Test parallelization is turned off, so
 * tests take turns with this shared state. Reset restores the values tests alter, and RunService
 * with the reflection helpers drives the service's non-public setup and stop methods.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Torritix.Stubs.SupportServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    /// <summary>
    /// One registry, database, log folder and support-server replacement for all the tests, set up as the installer
    /// and the start script would.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly SupportServer Server;
        public static readonly string OmeDir;
        public static readonly string LogDir;
        public static readonly string PhoneHomeURL;

        static TestEnvironment()
        {
            string root = Path.Combine(Path.GetTempPath(), "phome-tests-" + Guid.NewGuid().ToString("N"));
            // Set before any registry access below, so Mono's file-backed registry lives under
            // this run's own root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            OmeDir = Path.Combine(root, "ome");
            LogDir = Path.Combine(root, "logs");
            Directory.CreateDirectory(Path.Combine(OmeDir, "inventory"));
            Directory.CreateDirectory(LogDir);
            string installDir = Path.GetDirectoryName(typeof(PhomePluginWindowsService).Assembly.Location) + Path.DirectorySeparatorChar;
            // Removes a database left by an earlier run beside the service assembly; File.Delete
            // does nothing if the file is absent.
            File.Delete(installDir + "PhomePlugin.db");
            // Binding port 0 lets the OS choose a free port; the listener is released so the stub
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new SupportServer(port, "9.0.0.0", OmeDir);
            Server.Start();
            PhoneHomeURL = string.Format("http://127.0.0.1:{0}/", port);
            SetRegistryValue("InstallDir", installDir);
            SetRegistryValue("LogDir", LogDir);
            SetRegistryValue("OMEServiceURL", PhoneHomeURL + "ome/");
            Reset();
        }

        /// <summary>
        /// Sets back the values that tests change: a numeric client ID, no upgrade, the replacement's address.
        /// </summary>
        public static void Reset()
        {
            SetRegistryValue("PhoneHomeURL", PhoneHomeURL);
            SetRegistryValue("IsFreshInstall", "0");
            SetRegistryValue("ID", "1");
        }

        public static void SetRegistryValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix\Torritix Integrated Support"))
            {
                key.SetValue(name, value);
            }
        }

        public static object Invoke(object target, string method, params object[] arguments)
        {
            // Finds only non-public instance methods; an exception from the target arrives wrapped
            // in TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
        }

        public static object GetField(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Runs the service's setup as its setup thread does, then hands the service to the test and stops it.
        /// </summary>
        public static void RunService(Action<PhomePluginWindowsService> test)
        {
            PhomePluginWindowsService service = new PhomePluginWindowsService();
            // Runs the setup on the calling thread, so it is finished before the test starts.
            Invoke(service, "StartConfigThread");
            try
            {
                test(service);
            }
            finally
            {
                // In finally so the service is stopped even when the test fails, before the next
                // test runs.
                Invoke(service, "OnStop");
            }
        }
    }
}
