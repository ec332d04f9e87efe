using MFTConnectorLib;

namespace MFTFileStatus
{
    /// <summary>
    /// One hub in the hub lists of the ribbon: the hub's connector (its name shows in the combos).
    /// </summary>
    public class HubStatus
    {
        public HubStatus(MFTConnector MFTConnector)
        {
            this.MFTConnector = MFTConnector;
        }

        public MFTConnector MFTConnector { get; }

        public override string ToString()
        {
            return MFTConnector.ComputerNameUpper;
        }
    }
}
