// A STAND-IN, not the real services: small servers on 127.0.0.1 that answer the requests Bralador's clients make of
// OccultWatcher Cloud, JPL Horizons, OccRep and the IOTA Hub, from the data file data/standins.txt, so that the
// identification and reporting jobs can run and be tested on this machine. See the README.
//
//   mono ServiceStandIns.exe owc|horizons|occrep|iotahub PORT [data file]
namespace Bralador.Stubs
{
    using System;
    using System.IO;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: ServiceStandIns.exe owc|horizons|occrep|iotahub PORT [data file]");
                return 2;
            }

            string data = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "standins.txt");
            StandInServer server = StandInServer.Create(args[0], StandInData.Load(data));
            if (server == null)
            {
                Console.Error.WriteLine("unknown service '{0}': owc, horizons, occrep or iotahub", args[0]);
                return 2;
            }

            server.Start(port);
            Console.WriteLine("{0} stand-in listening on {1}", args[0], server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
