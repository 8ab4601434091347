// Stand-in for the support server's host program, used to try and test the service on this machine.
using System;
using System.Threading;

namespace Torritix.Stubs.SupportServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: SupportServer.exe port latestVersion omeDataDir");
                return 1;
            }
            int port = int.Parse(args[0]);
            SupportServer server = new SupportServer(port, args[1], args[2]);
            server.Start();
            Console.WriteLine("Support server listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
