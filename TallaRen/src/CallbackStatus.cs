/*
 * Holds the details of one callback session: its WCF OperationContext, its node in a linked list,
 * the last IO time, the client version, the session id and the owning callback connection set. The
 * display name is built as "trace name.source id.session id".
 */
using BraleLix;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using JalmeDor;
using SPIComConfigLib;
using LandaRia;

namespace TallaRen
{
    class CallbackStatus
    {
        public OperationContext OperationContext { get; set; }
        public LinkedListNode<CallbackStatus> CallbackListNode { get; set; }
        public DateTime LastIOTime { get; set; } = SPIBase.DBDateZero;
        public string DisplayName { get; set; }
        public int ClientVersion { get; set; }
        public string ParentComputerName
        {
            get
            {
                // Returns the text before the first dot, uppercased; for example "srv01.7.abc"
                // gives "SRV01". A trace name that itself contains dots contributes only its first
                // segment.
                return Convert.ToString(this.DisplayName.Split(new char[] { '.' })[0]).ToUpper();
            }
        }
        public FileIOConnectionSet.CallbackConnectionSet ParentCallbackConnectionSet { get; set; }
        public string SessionId { get; set; }

        public CallbackStatus(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, FileIOConnectionSet.CallbackConnectionSet CallbackConnectionSet, OperationContext OperationContext, int ClientVersion, string SessionId)
        {
            this.ParentCallbackConnectionSet = CallbackConnectionSet;
            this.OperationContext = OperationContext;
            this.ClientVersion = ClientVersion;
            this.SessionId = SessionId;
            this.DisplayName = string.Format("{0}.{1}.{2}", Connector.DisplayTraceName, ConnectorSet.SourceId, SessionId);
        }
    }
}
