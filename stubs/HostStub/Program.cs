// A stand-in for the card-clearing host (not the real host): the console entry point.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace HostStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (!(args.Length == 2 || args.Length == 5 && args[2] == "--tls") || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono HostStub.exe <port> <data folder> [--tls <pfx> <password>]");
                return 2;
            }
            X509Certificate2 cert = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
            Host host = new Host(args[1], port, cert);
            host.Start();
            Console.WriteLine("Host stand-in on 127.0.0.1:" + host.Port + (cert != null ? " (TLS)" : "") + ", data " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
