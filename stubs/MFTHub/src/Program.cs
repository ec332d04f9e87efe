// Stand-in for the hub engine (MFTHubLib.MFTHub): runs the stand-in hub on its own.
using System;
using LandaRia;
using Mono.Unix;
using Mono.Unix.Native;
using SPIComConfigLib;

namespace MFTHubLib
{
    /// <summary>
    /// mono MFTHubLib.exe [grpcPort [comConfig.xml]]: serves the stand-in hub's gRPC-Web service
    /// (default port 8022) and, given a communication configuration file, ISPIHub over WCF on this
    /// computer's listening configurations there, until SIGTERM or SIGINT stops it: then it is
    /// disposed, so it announces itself offline (Bye) and its certificate leaves the trusted roots.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int Port = args.Length > 0 ? int.Parse(args[0]) : SPIComConfig.DefaultPort;
            SPIComConfig ComConfig = null;
            if (args.Length > 1)
            {
                ComConfig = new SPIComConfig(new SPIBase("MFTHub", SPIBase.ProductIds.MFTServer, "", "", false)) { ConfigPath = args[1] };
                ComConfig.InitServiceConfig2(true, true);
            }
            using (var Hub = ComConfig == null ? new MFTHub(Port) : new MFTHub(ComConfig, Port))
            {
                Console.WriteLine("MFTHub stand-in: gRPC-Web on https://localhost:{0}", Hub.GrpcPort);
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            }
        }
    }
}
