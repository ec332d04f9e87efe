using System.Data.Entity;
using System.Data.SqlClient;

namespace MFTUtil
{
    public class HubServer
    {
        /// <summary>
        /// Every call returns null regardless of ServerId, so callers must handle null.
        /// </summary>
        internal static HubServer GetServerById(int ServerId)
        {
            return null;
        }
    }
}
