/*
 * Holds one server's configuration: identity, version numbers, network and storage settings,
 * throughput limits, certificate lookup values and license flags. It also has six child
 * collections of agent configs, agent connections and root paths. The constructor creates all six
 * collections empty. Clone copies the scalar values and gives the copy six new empty collections,
 * so the copy and the source share no child sets. ToString renders the values as an indented
 * block, decodes several integer fields through enums and prints only presence markers for the
 * four registration strings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{

    public  class Server
    {
        /// <summary>
        /// All six collections are non-null from construction. AgentConnections, AgentConnections1
        /// and AgentConnections2 are three distinct sets, as are RootPaths and RootPaths1.
        /// </summary>
        public Server()
        {
            AgentConfigs    = new HashSet<AgentConfig>();
            AgentConnections = new HashSet<AgentConnection>();
            AgentConnections1  = new HashSet<AgentConnection>();
            AgentConnections2  = new HashSet<AgentConnection>();
            RootPaths          = new HashSet<RootPath>();
            RootPaths1         = new HashSet<RootPath>();
        }

        public int ServerId
        {
            get;
            set;
        }

        public string ServerName
        {
            get;
            set;
        }

        public bool IsEnabled
        {
            get;
            set;
        }

        public int SV_Type
        {
            get;
            set;
        }

        public int VersionMajor
        {
            get;
            set;
        }

        public int VersionMinor
        {
            get;
            set;
        }



        public string Provider
        {
            get;
            set;
        }

        public short PriorityAdjust
        {
            get;
            set;
        }

        public short NetType
        {
            get;
            set;
        }

        public int NetSubType
        {
            get;
            set;
        }

        public int SV_Flags
        {
            get;
            set;
        }

        public string Security
        {
            get;
            set;
        }

        public int Security2
        {
            get;
            set;
        }

        public DateTime DateChecked
        {
            get;
            set;
        }

        public string AgentReg1
        {
            get;
            set;
        }

        public string AgentReg2
        {
            get;
            set;
        }

        public string DBReg1
        {
            get;
            set;
        }

        public string DBReg2
        {
            get;
            set;
        }

        public string DomainName
        {
            get;
            set;
        }

        public string SID
        {
            get;
            set;
        }

        public int CertFindType
        {
            get;
            set;
        }

        public string CertMatchValue
        {
            get;
            set;
        }

        public string ClientId
        {
            get;
            set;
        }

        public int ServiceConfigFlags
        {
            get;
            set;
        }

        public int LicensedUse
        {
            get;
            set;
        }

        public int ProductUse
        {
            get;
            set;
        }

        public short MaxFileCopies
        {
            get;
            set;
        }

        public float MaxDiskBusy
        {
            get;
            set;
        }

        public float SystemLimitBytesPerMS
        {
            get;
            set;
        }

        public float SystemLimitPercentOfNet
        {
            get;
            set;
        }

        public string AgentTracePath
        {
            get;
            set;
        }

        public int AgentOptions
        {
            get;
            set;
        }

        public string ServiceVersion
        {
            get;
            set;
        }

        public short StorageType
        {
            get;
            set;
        }

        public string StorageAccessName
        {
            get;
            set;
        }

        public string SendIPAddress
        {
            get;
            set;
        }

        public bool HasScheduler
        {
            get;
            set;
        }

        public int SchedBusyProcessId
        {
            get;
            set;
        }

        public int MonitorId
        {
            get;
            set;
        }

        public short TimeoutSeconds
        {
            get;
            set;
        }

        public int Flags
        {
            get;
            set;
        }

        public DateTime AlterDate
        {
            get;
            set;
        }

        public string AlterUser
        {
            get;
            set;
        }

        public virtual ICollection<AgentConfig> AgentConfigs
        {
            get;
            set;
        }

        public virtual ICollection<AgentConnection> AgentConnections
        {
            get;
            set;
        }

        public virtual ICollection<AgentConnection> AgentConnections1
        {
            get;
            set;
        }

        public virtual ICollection<AgentConnection> AgentConnections2
        {
            get;
            set;
        }

        public virtual ICollection<RootPath> RootPaths
        {
            get;
            set;
        }

        public virtual ICollection<RootPath> RootPaths1
        {
            get;
            set;
        }


        #region "Clone"
        /// <summary>
        /// The copy keeps ServerId and all other scalar values; strings are shared references,
        /// which is harmless because strings are immutable.
        /// </summary>
        public Server Clone()
        {
        Server oRecord = (Server)this.MemberwiseClone();

        // Each collection is replaced rather than cleared, because clearing a set shared by
        // MemberwiseClone would also empty the source's set.
        oRecord.AgentConfigs    = new HashSet<AgentConfig>();
        oRecord.AgentConnections = new HashSet<AgentConnection>();
        oRecord.AgentConnections1  = new HashSet<AgentConnection>();
        oRecord.AgentConnections2  = new HashSet<AgentConnection>();
        oRecord.RootPaths          = new HashSet<RootPath>();
        oRecord.RootPaths1         = new HashSet<RootPath>();
        return oRecord;
        }
        #endregion

        #region "ToString"
        public override string ToString()
        {
        
          StringBuilder oSB = new StringBuilder(2 * 1024);

        oSB.AppendFormat("Server ServerName={0}", this.ServerName);
              oSB.AppendFormat(", ServerId={0:n0}", this.ServerId);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            oSB.AppendFormat("IsEnabled={0}", this.IsEnabled);
            oSB.AppendFormat(", HasScheduler={0}", this.HasScheduler);
            oSB.AppendFormat(", ServiceVersion={0}", this.ServiceVersion);
            oSB.AppendFormat(", VersionMajor={0}", this.VersionMajor);
            oSB.AppendFormat(", VersionMinor={0}", this.VersionMinor);
            oSB.AppendFormat(", DomainName={0}", this.DomainName);
            oSB.AppendFormat(", SendIPAddress={0}", this.SendIPAddress);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            // Both license integers go through the same enum; values with no matching member print
            // as numbers.
            oSB.AppendFormat("LicensedUse={0}", (SureSyncEnums.ProductFlags)this.LicensedUse);
            oSB.AppendFormat(", ProductUse={0}", (SureSyncEnums.ProductFlags)this.ProductUse);
            // DateChecked has no format string, so it prints in the current culture's default date
            // and time pattern, unlike the fixed pattern used for AlterDate.
            oSB.AppendFormat(", DateChecked={0}", this.DateChecked);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            // n2 keeps two decimals on the float, so 85.5 prints as "85.50".
            oSB.AppendFormat("MaxDiskBusy={0:n2}", this.MaxDiskBusy);
            oSB.AppendFormat(", MaxFileCopies={0:n0}", this.MaxFileCopies);
            oSB.AppendFormat(", TimeoutSeconds={0:n0}", this.TimeoutSeconds);           
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            // n0 rounds the float to a whole number, so 12.6 prints as "13".
            oSB.AppendFormat("SystemLimitBytesPerMS={0:n0}", this.SystemLimitBytesPerMS);
            oSB.AppendFormat(", SystemLimitPercentOfNet={0:n2}", this.SystemLimitPercentOfNet);
            oSB.AppendFormat(", SchedBusyProcessId={0:n0}", this.SchedBusyProcessId);
            oSB.AppendFormat(", MonitorId={0:n0}", this.MonitorId);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            oSB.AppendFormat("ClientId={0}", ClientId);
            oSB.AppendFormat(", NetSubType={0}", NetSubType);
            oSB.AppendFormat(", NetType={0}", NetType);
            oSB.AppendFormat(", Provider={0}", Provider);
             // The x format writes lowercase hex after the literal "0x": 255 prints as "0xff", and
             // -1 prints as "0xffffffff" because a negative int shows its two's-complement digits.
             oSB.AppendFormat(", SV_Flags=0x{0:x}", SV_Flags);
            oSB.AppendFormat(", SV_Type={0}", SV_Type);
            oSB.AppendFormat(", AgentTracePath={0}", this.AgentTracePath);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            // CertFindType is cast to the framework's X509FindType for display, so 0 prints as
            // "FindByThumbprint"; an undefined number prints as itself.
            oSB.AppendFormat("CertFindType={0}", (X509FindType)this.CertFindType);
            oSB.AppendFormat(", CertMatchValue={0}", this.CertMatchValue);
            // Null and empty print "(omitted)" and any other text prints "(present)", so none of
            // the four registration values appears in the output.
            oSB.AppendFormat(", AgentReg1={0}", ( ( this.AgentReg1 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
            oSB.AppendFormat(", AgentReg2={0}", ( ( this.AgentReg2 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
            oSB.AppendFormat(", DBReg1={0}", ( ( this.DBReg1 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
            oSB.AppendFormat(", DBReg2={0}", ( ( this.DBReg2 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            oSB.AppendFormat("StorageAccessName={0}", this.StorageAccessName);
            // StorageType is decoded through the same storage-type enum that RootPath.ToString
            // uses.
            oSB.AppendFormat(", StorageType={0}", (MFTEnums.StorageTypes)this.StorageType);
            oSB.AppendFormat(", Security={0}", this.Security);
            oSB.AppendFormat(", Security2={0:n0}", this.Security2);
            oSB.AppendFormat(", SID={0}", this.SID);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            // AgentOptions prints as a raw integer, while Flags and ServiceConfigFlags after it
            // are each decoded through their own enum.
            oSB.AppendFormat("AgentOptions={0}", this.AgentOptions);
            oSB.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
            oSB.AppendFormat(", Flags={0}", (MFTEnums.Server_Flags)this.Flags);
            oSB.AppendFormat(", ServiceConfigFlags={0}", (MFTEnums.Server_ServiceConfigsFlags)this.ServiceConfigFlags);
              oSB.Append(Environment.NewLine);
              oSB.Append("    ");

            oSB.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            oSB.AppendFormat(", AlterUser={0}", this.AlterUser);
            return oSB.ToString();
            }
        // End: ToString

        #endregion

        }
    }
