/*
 * Carries one stored FTP connection profile: host and port, security and TLS settings, proxy and
 * certificate details, congestion tuning values, two flag words and audit fields. ToString lays
 * these out across six indented lines for logging. It shows the certificate and proxy passwords
 * only as "(present)" or "(omitted)".
 */
using System;
 


using LandaRia;
using JalmeDor;

namespace SyncSQLDBLib
{
    /// <summary>
    /// Stored FTP Profile from the legacy SureSync desktop software for reuse on the SureSync Message Queue  Entity Objects.
    /// </summary>
    public class FtpProfile
    {
        public int FtpProfileID { get; set; }
        public string ProfileName { get; set; }
        public int ConnectionType { get; set; }
        public string HostName { get; set; }
        public int Port { get; set; }
        public int FtpSecurity { get; set; }
        public int ProxyType { get; set; }
        public string ProxyName { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string ProxyBypass { get; set; }
        public bool Passive { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        /// <summary>
        /// Store location and store name are kept as ints, and ToString prints them as numbers.
        /// </summary>
        public int CertificateStoreLocation { get; set; }
        public int CertificateStoreName { get; set; }
        public int TlsProtocols { get; set; }
        public int TlsCipherSuites { get; set; }
        public bool UseClearCommandChannel { get; set; }
        public string SSHFingerPrint { get; set; }
        public string CertificateHash { get; set; }
        public string ClientIdentifier { get; set; }
        public string LocalWorkingDirectory { get; set; }
        public int CongestionControlStrategy { get; set; }
        public int CongestionControlAggression { get; set; }
        /// <summary>
        /// Flags is printed through the MELRADEXFtpProperties_Flags enum, while Flags2 prints as a
        /// plain number.
        /// </summary>
        public int Flags { get; set; }
        public int Flags2 { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public override string ToString()
        {
            System.Text.StringBuilder lsb = new System.Text.StringBuilder(2048);

            // The id and profile name go first, so each entry starts with the profile's identity.
            lsb.AppendFormat("FtpProfile FtpProfileId={0}, ProfileName={1}", FtpProfileID, ProfileName);
            lsb.AppendFormat(", ConnectionType={0}", ConnectionType);
            lsb.AppendFormat(", HostName={0}", HostName);
            // n0 adds culture group separators, so port 2121 prints "2,121" in en-US.
            lsb.AppendFormat(", Port={0:n0}", Port);
            lsb.AppendFormat(", Passive={0}", Passive);
            lsb.Append(Environment.NewLine + "    ");

            // FtpSecurity and TlsCipherSuites print in lowercase hexadecimal, so 255 shows as
            // "ff"; TlsProtocols prints in decimal.
            lsb.AppendFormat("FtpSecurity={0:x}", FtpSecurity);
            lsb.AppendFormat(", CertificatePath={0}", CertificatePath);
            // Only whether a password is set reaches the text: null and empty both give
            // "(omitted)", and any other value gives "(present)".
            lsb.AppendFormat(", CertificatePassword={0}", (CertificatePassword??string.Empty).Length>0?"(present)":"(omitted)");
            lsb.AppendFormat(", CertificateStoreLocation={0:n0}", CertificateStoreLocation);
            lsb.AppendFormat(", CertificateStoreName={0:n0}", CertificateStoreName);
            lsb.AppendFormat(", CertificateHash={0}", CertificateHash);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("ProxyType={0:n0}",ProxyType);
            lsb.AppendFormat(", ProxyName={0}", ProxyName);
            lsb.AppendFormat(", ProxyPort={0:n0}", ProxyPort);
            lsb.AppendFormat(", ProxyPassword={0}", (ProxyPassword ?? string.Empty).Length > 0 ? "(present)" : "(omitted)");
            lsb.AppendFormat(", ProxyBypass={0}", ProxyBypass);
            lsb.Append(Environment.NewLine + "    ");
            
            lsb.AppendFormat("TlsProtocols={0}",TlsProtocols);
            lsb.AppendFormat(", TlsCipherSuites={0:x}", TlsCipherSuites );
            lsb.AppendFormat(", UseClearCommandChannel={0}", UseClearCommandChannel);
            lsb.AppendFormat(", SSHFingerPrint={0}", SSHFingerPrint);
            // The cast gives enum text; a value with no matching name prints as its number.
            lsb.AppendFormat(", Flags={0}",(MELRADEXFtpProperties.MELRADEXFtpProperties_Flags)Flags);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("Flags2={0}", Flags2);
            lsb.AppendFormat(", CongestionControlAggression={0}", CongestionControlAggression);
            lsb.AppendFormat(", CongestionControlStrategy={0}", CongestionControlStrategy);
            lsb.AppendFormat(", ClientIdentifier={0}", ClientIdentifier);
            lsb.AppendFormat(", LocalWorkingDirectory={0}", LocalWorkingDirectory);
            lsb.Append(Environment.NewLine + "    ");

            // AlterDate is printed as stored, without local-time conversion.
            lsb.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            lsb.AppendFormat(", AlterUser={0}", AlterUser);
            return lsb.ToString();
        }
      
    }
}
