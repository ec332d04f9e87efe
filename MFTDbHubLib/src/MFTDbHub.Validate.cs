using System;
using System.Linq;
using System.Threading.Tasks;
using LandaRia;

namespace MFTDbHubLib
{
    public partial class MFTDbHub
    {
        /// <summary>How ValidateDBAsync picks the database it opens (see there).</summary>
        [Flags]
        public enum ValidateDB_Options
        {
            NoParams = 0,
            FullValidation = 0x01,
            ValidateConfig = 0x02,
            UseSpecificDb = 0x04,
            UseExistingDBConfig = 0x08,
            ValidateOrCreateBase = 0x10
        }

        /// <summary>
        /// The form the programs construct it with: their WPF theme and a blank name are for the
        /// prompts of the UI library, as this library does not prompt; both are unused here.
        /// </summary>
        public MFTDbHub(SPIBase clsSPI, SPIComConfigLib.SPIComConfig clsSPIComConfig, object WPFThemes, string Unused = "")
            : this(clsSPI, clsSPIComConfig)
        {
        }

        /// <summary>The failure ValidateDBAsync returns: the open's SPIException with its severity and category.</summary>
        public class MftDbClientStatus : SPIException
        {
            public MftDbClientStatus(SPIException Ex)
                : base(SPIBaseSource.cSPI, Ex.EventSeverity, Ex.EventCategory, Ex.Message, 0, "", false, Ex)
            {
            }
        }

        /// <summary>
        /// Opens and validates the hub database: MRUItem when one is given (UseSpecificDb), else the
        /// most recently used entry of the MFTDbConfig list. Returns null when it is open, else why not.
        /// Prompting for another database is the caller's (ParentWindow is the window it would own).
        /// </summary>
        public async Task<MftDbClientStatus> ValidateDBAsync(ValidateDB_Options Options, DbMRUItem MRUItem = null, System.Windows.Window ParentWindow = null)
        {
            if (MRUItem == null)
                MRUItem = DbMRUList.FirstOrDefault();
            if (MRUItem == null)
                return new MftDbClientStatus(new SPIException(SPIBaseSource.cSPI, SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Database,
                    "No hub database has been opened on this machine. ", 0, "", false));
            InitializeHubDBResponse Response = await InitializeHubDBAsync(MRUItem, InitializeHubDBOptions.None);
            return Response.MELRADEXEx == null ? null : new MftDbClientStatus(Response.MELRADEXEx);
        }
    }
}
