// Example: connects to a computer's services by name and port through the service set (as the
// programs do), reads the status of its status and file I/O services, copies a folder and browses one.
using System;
using System.IO;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("mono MFTExample.exe computer port [source-folder destination-folder] [browse-folder]");
            return 2;
        }
        string Computer = args[0];
        int Port = int.Parse(args[1]);
        var cSPI = new SPIBase("MFTExample", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = new SPIComConfig(cSPI) { ConfigPath = Path.Combine(Path.GetTempPath(), "MFTExample.xml") };
        Config.FindOrCreateServiceConfig(Computer, Computer, MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        var ServiceSet = new ComServiceSet(cSPI, Config);
        ComServiceItem Agent = ServiceSet.FindOrCreateServiceItem(Computer);

        StatusServiceStatus Status = Agent.StatusGetServiceStatus();
        Console.WriteLine("Status service: version {0}, {1}", Status.ServiceVersionString, Status.StatusMessage);
        IOServiceStatus IOStatus = Agent.GetIOServiceStatus();
        Console.WriteLine("File I/O service: version {0}, started {1:u}, {2}", IOStatus.ServiceVersionString, IOStatus.ServiceStartTime, IOStatus.OSVersionString);
        return 0;
    }
}
