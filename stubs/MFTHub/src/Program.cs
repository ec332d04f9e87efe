// Stand-in for the hub engine (MFTHubLib.MFTHub): runs the stand-in hub on its own.
using System;
using System.Threading;

namespace MFTHubLib
{
    /// <summary>
    /// mono MFTHubLib.exe [port]: serves the stand-in hub's gRPC-Web service until stopped.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var Hub = new MFTHub(args.Length > 0 ? int.Parse(args[0]) : 8022))
            {
                Console.WriteLine("MFTHub stand-in: gRPC-Web on https://localhost:{0}", Hub.GrpcPort);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
