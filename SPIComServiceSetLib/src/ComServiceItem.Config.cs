using System;
using System.Linq;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIStdEnumLib.Net;

namespace SPIComServiceSetLib
{
    public partial class ComServiceItem
    {
        /// <summary>
        /// Asks the computer's status service for its configuration. The reply's Result is that
        /// computer's ServiceConfig with the service set's product, or null when the configuration
        /// has no entry for it; a failure comes back as ErrMsg.
        /// </summary>
        public CommandReply SendGetConfigRequest(bool lHostExes = false)
        {
            CommandReply Reply = new CommandReply();
            try
            {
                SPIComConfig RemoteConfig = new SPIComConfig(m_ServiceSet.cSPI, m_ServiceSet.clsSPIComConfig.ProductId);
                RemoteConfig.ReplaceDataset(Connector.StatusGetConfigDB(CommandRequest.GetConfigurationOptions.None));
                ServiceConfig Found = RemoteConfig.ServiceConfigList().FirstOrDefault(s => s.ComputerNameUpper == ComServerNameUpper);
                if (Found != null)
                    Found.ProductId = RemoteConfig.ProductId;
                Reply.Result = Found;
            }
            catch (Exception ex)
            {
                Reply.ErrMsg = SPIException.SPI_ExceptionMessage(ex);
            }
            return Reply;
        }

        /// <summary>The file transfer tests of this computer.</summary>
        public ComServiceFileTransfer FileTransfer => new ComServiceFileTransfer(this);
    }

    /// <summary>A request's reply: its result, or the error text when it failed.</summary>
    public class CommandReply
    {
        public string ErrMsg { get; set; } = "";
        public object Result { get; set; }
    }

    /// <summary>A file transfer endpoint test; the failure, if any, is left in Exception.</summary>
    public class FileTransferTest
    {
        public FileTransferTest(SPIBase clsSPI)
        {
        }

        public ConfigTypes CfgConfigType { get; set; }
        public SPIException Exception { get; set; }
    }

    /// <summary>File transfer tests run against one computer's file I/O service.</summary>
    public class ComServiceFileTransfer
    {
        private readonly ComServiceItem m_ServiceItem;

        internal ComServiceFileTransfer(ComServiceItem ServiceItem)
        {
            m_ServiceItem = ServiceItem;
        }

        /// <summary>True when the computer's file I/O service accepts a connection.</summary>
        public bool XferTestEndPoints(FileTransferTest Test)
        {
            SPIException ExConnect = null;
            bool Connected = m_ServiceItem.FileIOConnectToService(ref ExConnect);
            Test.Exception = ExConnect;
            return Connected;
        }
    }
}
