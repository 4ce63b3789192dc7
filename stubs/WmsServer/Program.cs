// Start of the WMS server stand-in: dotnet run --project stubs/WmsServer -- ICCM_PORT HTTP_PORT
using System;
using System.Threading;

namespace FENDANIA.Stubs.WmsServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int iccmPort = args.Length > 0 ? int.Parse(args[0]) : 5000;
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 5080;
            using (var server = new WmsServer(iccmPort, httpPort, args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("WMS server stand-in: ICCM on " + server.IccmAddress + ", web service on " + server.HttpAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
