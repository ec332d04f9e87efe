using System;
using LandaRia;
using System.Linq;

namespace JalmeDor
{
    /// <summary>
    /// License activation data of a single machine: the computer name, the agent
    /// service user's SID, the licence limits and counts.  It can also contain
    /// error information, in that case the Exception member is set to non-null.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MachineLicense
    {
        [Flags]
        public enum Activations_Flags
        {
            None = 0,
            ActivationRequest = 0x00000001,
            DeActivationRequest = 0x00000002,
            SaveRecord = 0x00000004,
            MachineActivationRequired = 0x00000008,
            FromTrial = 0x00000010,
            FromServerLicense = 0x00000020
        }


        public MachineLicense()
        {
            ActivationId = Guid.Empty;
            Expiration = SPIBase.DBDateZero;
            ComputerName = "";
            NICMAC = "";
            SID = "";
        }


        /// <summary>
        /// Activation Id, Guid assigned to the license
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=1)]
        public Guid ActivationId;


        /// <summary>
        /// MELRADEX client machine's network computer name
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=2)]
        public string ComputerName;


        /// <summary>
        /// MELRADEX agent service user's security SID
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=3)]
        public string SID;


        /// <summary>
        /// NIC MAC address of the ethernet device if one is found
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=4)]
        public string NICMAC;


        /// <summary>
        /// Expiration date of the machine being registerd
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=5)]
        public DateTime Expiration;


        /// <summary>
        /// Number of server licenses being used up by
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=6)]
        public Int16 ServerCount;


        /// <summary>
        /// Number of workstation licenses being used up by
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=7)]
        public Int16 WorkstationCount;


        [System.Runtime.Serialization.DataMember(Order=8)]
        public bool FromPrimaryLicense;


        [System.Runtime.Serialization.DataMember(Order=9)]
        public bool FromTempLicense;


        [System.Runtime.Serialization.DataMember(Order=10)]
        public bool IsLicensed;


        /// <summary>
        /// Additional behavior flags for license registration.  Not data base flags.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=11)]
        public Activations_Flags Flags;


        /// <summary>
        /// The limit from the server
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=12)]
        public decimal Limit1;


        /// <summary>
        /// The limit retreived from the db
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=13)]
        public decimal Limit1Current;


        /// <summary>
        /// The limit from the server
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=14)]
        public decimal Limit2;


        /// <summary>
        /// The limit retrieved from the db
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=15)]
        public decimal Limit2Current;


        /// <summary>
        /// The limit from the server
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=16)]
        public decimal Limit3;


        /// <summary>
        /// The limit retrieved from the db
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=17)]
        public decimal Limit3Current;


        [System.Runtime.Serialization.DataMember(Order=18)]
        public SPIException Exception;


        [System.Runtime.Serialization.DataMember(Order=19)]
        public Guid LicenseId { get; set; }


        /// <summary>
        /// Throws if ComputerName is null. The constructor sets it to an empty string, but a
        /// deserialized or reassigned value can still be null.
        /// </summary>
        public string Key
        {
            // Upper-casing with the invariant culture makes computer names that differ only in
            // case map to the same key.
            get { return ComputerName.ToUpperInvariant() ; }
        }


        public MachineLicense Clone()
        {
            MachineLicense NewMachineLicense = null;


            NewMachineLicense = (MachineLicense)MemberwiseClone();
            if (Exception != null)
            {
                // The exception is cloned so that the copy does not share it with the original;
                // the other fields are values or strings.
                NewMachineLicense.Exception = Exception.Clone();
            }


            return NewMachineLicense;
        }


        public int ClassSize
        {
            get
            {
                // Strings are counted as two bytes per character plus one, because << binds more
                // loosely than +. For example, ComputerName "PC1" gives (3 + 1) << 1 = 8.
                return
                    24 + 32 + 7 + 16 +
                    ((ComputerName ?? string.Empty).Length + 1 << 1) +
                    ((SID ?? string.Empty).Length + 1 << 1) +
                    ((NICMAC ?? string.Empty).Length + 1 << 1);
            }
        }


        public override string ToString()
        {
            string s = null;


            // Limit2, Limit3 and their Current values are left out of this text.
            s = string.Format("MELRADEX_ActiveMachine ActivationId={0}, ComputerName={1}, SID={2}, NICMAC(OSVersion)={3}",
                ActivationId.ToString(), 
                ComputerName,
                SID,
                NICMAC) + "\r\n"
                + string.Format("    Expiration={0:yyyy-MM-dd}, ServerCount={1:n0}, WorkstationCount={2:n0}, FromPrimaryLicense={3}, FromTempLicense={4}",
                    Expiration,
                    ServerCount,
                    WorkstationCount,
                    FromPrimaryLicense,
                    FromTempLicense) + "\r\n"
                + string.Format("    IsLicensed={0}, Flags={1}, Limit1={2:n0}, Limit1Current={3:n0}, Key={4}, LicenseId={5}",
                    IsLicensed,
                    Flags.ToString(),
                    Limit1,
                    Limit1Current,
                    Key,
                    LicenseId
                 );

            if (Exception != null)
            {
                s += "\r\n" + Exception.ToString();
            }

            return s;
        }
    }
}
