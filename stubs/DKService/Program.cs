// Stand-in for the product's DKService: the console program around DKServiceHost.
using System;
using System.Threading;

namespace DKService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string stateDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--state" && i + 1 < args.Length)
                {
                    stateDir = args[++i];
                }
                else
                {
                    int.TryParse(args[i], out port);
                }
            }

            if (port <= 0 || stateDir == null)
            {
                Console.Error.WriteLine("usage: DKService.exe PORT --state DIR");
                return 2;
            }

            DKServiceHost host = new DKServiceHost(port, stateDir);
            host.Start();
            Console.WriteLine("DKService stand-in on 127.0.0.1:{0}, state in {1}", port, stateDir);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
