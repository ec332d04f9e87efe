/*
 * Migrates root-level security entries from the old database into the shared m_MigratedSecurity
 * list. ConvertV8RootSecurity first seeds that list with default entries from
 * MFTObjSecurity.CreateDefaultSecurity for the root node types that sort before WorkingSet. It
 * then calls ConvertV8SecurityForANode four times: once for AllServers, then once each for Jobs,
 * IntervalSets and Schedules. Each call reads the matching old Security rows through
 * Globals.cAdoNet and merges them into the list. Because the defaults go in first, a converted row
 * whose keys match a default entry overwrites that entry's Permissions instead of adding a second
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Reflection;

using MFTDbHubLib;
using MFTCommonLib;
using MFTObjSecurityLib;
using SPIWindowsSource = SPIStdBaseWLib.SPIWindows;
using SPIEntityHelperSource = WelreRix.EntityHelper;

using DateTime = System.DateTime;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;
using MFTEnums = SPIStdEnumLib.MFTEnums;
using LandaRia;
using SPIStdEnumLib;

#region INCLUDES

#endregion


namespace MFTUtil
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {

        #region METHODS

        private void ConvertV8RootSecurity()
        {
            int EnterExitDepth = 0;
            try
            {
                // SPIEnter returns a depth that the finally block hands to SPIExit, so the trace
                // enter and exit stay paired even when an exception escapes.
                EnterExitDepth = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, (LandaRia.SPIBase.EnterExitTraceLevels.PublicClass));

                BusyTaskMessage = "Creating default security...";
                Copy_ResetCounter();

                //FIRST PART --- DEFAULT SECURITY
                MFTObjSecurity cMFTObjSec = new MFTObjSecurity(SPIBaseSource.cSPI, Globals.g_cSPIW, Globals.g_cMFTDb);

                using (MFTEntitiesWrapper cMFTEW = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    _ = cMFTEW.MFTEntities;

                    // Enum.GetValues returns the members sorted by their unsigned numeric value,
                    // so the loop visits root node types in ascending order. That order is what
                    // gives the break on WorkingSet below its meaning.
                    List<MFTEnums.DesktopRootNodeTypes> cEnums = Enum.GetValues(typeof(MFTEnums.DesktopRootNodeTypes)).Cast<MFTEnums.DesktopRootNodeTypes>().ToList();

                    // Each member is iterated as an int, which is why both comparisons below cast
                    // the enum members to int.
                    foreach (int PlaceholderNum in cEnums)
                    {
                        // Alerts gets no default security; the loop moves on to the next type.
                        if (PlaceholderNum == (int)MFTEnums.DesktopRootNodeTypes.Alerts)
                            continue;

                        // This is a break, not a continue: WorkingSet and every type sorted after
                        // it get no default security.
                        if (PlaceholderNum == (int)MFTEnums.DesktopRootNodeTypes.WorkingSet)
                            break;

                        // Every id argument is empty or zero, matching the empty new ids that the
                        // four root conversions below pass for the entries they create.
                        List<Security> SecurityNodes = cMFTObjSec.CreateDefaultSecurity((MFTEnums.DesktopRootNodeTypes)PlaceholderNum, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty,Guid.Empty, 0);

                        // An empty result adds nothing to the shared list.
                        if (SecurityNodes.Count != 0)
                        {
                            m_MigratedSecurity.AddRange(SecurityNodes);
                        }
                    }
                } //using 

                //SECOND PART
                BusyTaskMessage = "Converting Server Security...";

                // The server pass reads old rows with DesktopFolderId -9, while the other three
                // passes read DesktopFolderId 0. All four passes use RelationId 0 and ScheduleId
                // 0.
                int nOldDesktopFolderId = -9;
                int nOldRelationId = 0;
                int nOldScheduleId = 0;
                MFTEnums.DesktopRootNodeTypes enNewDesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.AllServers;
                Guid strNewDesktopFolderId = Guid.Empty;
                Guid strNewRuleSetId = Guid.Empty;
                int nNewServerId = 0;
                Guid strRootPathId = Guid.Empty;
                Guid strScheduleId = Guid.Empty;
                // Converted rows are placed under the AllServers root with every new id empty, so
                // they sit at root level beside the defaults added above.
                ConvertV8SecurityForANode(nOldDesktopFolderId, nOldRelationId, nOldScheduleId, enNewDesktopRootNodeType, strNewDesktopFolderId, strNewRuleSetId, nNewServerId, strRootPathId, strScheduleId);

                //THIRD PART
                BusyTaskMessage = "Setting Job Security...";

                // The Jobs, IntervalSets and Schedules passes query the same old rows (0, 0, 0)
                // and differ only in the new root node type. Each such old row therefore yields
                // one entry per root type, three in all.
                nOldDesktopFolderId = 0;
                nOldRelationId = 0;
                nOldScheduleId = 0;
                enNewDesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Jobs;
                strNewDesktopFolderId = Guid.Empty;
                strNewRuleSetId = Guid.Empty;
                nNewServerId = 0;
                strRootPathId = Guid.Empty;
                strScheduleId = Guid.Empty;
                ConvertV8SecurityForANode(nOldDesktopFolderId, nOldRelationId, nOldScheduleId, enNewDesktopRootNodeType, strNewDesktopFolderId, strNewRuleSetId, nNewServerId, strRootPathId, strScheduleId);

                //FOURTH PART
                BusyTaskMessage = "Setting IntervalSets Security...";

                nOldDesktopFolderId = 0;
                nOldRelationId = 0;
                nOldScheduleId = 0;
                enNewDesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.IntervalSets;
                strNewDesktopFolderId = Guid.Empty;
                strNewRuleSetId = Guid.Empty;
                nNewServerId = 0;
                strRootPathId = Guid.Empty;
                strScheduleId = Guid.Empty;
                ConvertV8SecurityForANode(nOldDesktopFolderId, nOldRelationId, nOldScheduleId, enNewDesktopRootNodeType, strNewDesktopFolderId, strNewRuleSetId, nNewServerId, strRootPathId, strScheduleId);

                //FIFTH PART
                BusyTaskMessage = "Setting Schedules Security...";

                nOldDesktopFolderId = 0;
                nOldRelationId = 0;
                nOldScheduleId = 0;
                enNewDesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Schedules;
                strNewDesktopFolderId = Guid.Empty;
                strNewRuleSetId = Guid.Empty;
                nNewServerId = 0;
                strRootPathId = Guid.Empty;
                strScheduleId = Guid.Empty;
                ConvertV8SecurityForANode(nOldDesktopFolderId, nOldRelationId, nOldScheduleId, enNewDesktopRootNodeType, strNewDesktopFolderId, strNewRuleSetId, nNewServerId, strRootPathId, strScheduleId);
            }
            catch (Exception InnerException)
            {
                // The exception is attached through SPI_AssertErrAttach and then rethrown with a
                // bare throw, which keeps the original stack trace for the caller.
                _ = SPIBaseSource.SPI_AssertErrAttach(InnerException, "", "");
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(EnterExitDepth);
            }
        }

        /// <summary>
        /// Reads the old Security rows that match the three old ids and turns each row into a new
        /// Security entry placed by the New* parameters. Each entry either updates a matching entry
        /// in m_MigratedSecurity or is appended to it.
        /// </summary>
        private void ConvertV8SecurityForANode(int OldDesktopFolderId, int OldRelationId, int OldScheduleId, MFTEnums.DesktopRootNodeTypes NewDesktopRootNodeType, Guid NewDesktopFolderId, Guid NewRuleSetId, int NewServerId, Guid NewRootPathId, Guid NewScheduleId)
        {
            int EnterExitDepth = 0;
            DbDataReader cReader = null;
            try
            {
                EnterExitDepth = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertSecurityForANode", (LandaRia.SPIBase.EnterExitTraceLevels.PublicClass));
                //Version 5 and up applies
                if (m_SourceDBVersion < 50)
                {
                    // Below schema version 50 nothing is converted, and the method returns before
                    // opening or querying the database.
                    return;
                }

                bool blIsConnected = false;
                Globals.cAdoNet.OpenDatabase("", ref blIsConnected);
                // The int ids are formatted straight into the query text. For example, (0, 0, 0)
                // gives "... DesktopFolderId=0 AND RelationId=0 AND ScheduleId=0".
                string strSQL = string.Format("SELECT * from Security WHERE DesktopFolderId={0} AND RelationId={1} AND ScheduleId={2}", OldDesktopFolderId, OldRelationId, OldScheduleId);

                // The same query runs through SqlClient or OLE DB depending on IsSqlServer, with a
                // 300-second command timeout. Both paths assign the shared DbDataReader, so the
                // rest of the method does not depend on the provider.
                if (Globals.cAdoNet.IsSqlServer)
                {
                    System.Data.SqlClient.SqlCommand cCmd = new System.Data.SqlClient.SqlCommand(strSQL, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 };
                    cReader = cCmd.ExecuteReader();
                }
                else 
                {
                    System.Data.OleDb.OleDbCommand cCmd = new System.Data.OleDb.OleDbCommand(strSQL, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 };
                    cReader = cCmd.ExecuteReader();
                }

                // GetOrdinal throws when a column is absent, so the discarded calls check that the
                // table has every column expected for this schema version before any row is read.
                // Only SID, GroupName, Permissions and Flags are actually copied.
                _ = cReader.GetOrdinal("DesktopFolderId");
                _ = cReader.GetOrdinal("ScheduleId");
                _ = cReader.GetOrdinal("RelationId");
                _ = cReader.GetOrdinal("SecurityId");
                int nSIDIdx = cReader.GetOrdinal("SID");
                int nGroupNameIdx = cReader.GetOrdinal("GroupName");
                int nPermissionsIdx = cReader.GetOrdinal("Permissions");
                int nFlagsIDx = cReader.GetOrdinal("Flags");
                // Audit columns are named AlterDate/AlterUser from version 80 and
                // LastAlterDate/LastAlterUser before that. Neither is copied: the new entry is
                // stamped below instead.
                if (m_SourceDBVersion >= 80)
                {
                    _ = cReader.GetOrdinal("AlterDate");
                    _ = cReader.GetOrdinal("AlterUser");
                }
                else
                {
                    _ = cReader.GetOrdinal("LastAlterDate");
                    _ = cReader.GetOrdinal("LastAlterUser");

                }

                while (cReader.Read())
                {
                    Copy_TestCancel(100);

                    // Each row gets a fresh SecurityId and an empty ServerFolderId. Its placement
                    // comes from the parameters, not from the old row.
                    Security NewSecurity = new Security
                    {
                        DesktopRootNodeType = (int)NewDesktopRootNodeType,
                        DesktopFolderId = NewDesktopFolderId,
                        ScheduleId = NewScheduleId,
                        RuleSetId = NewRuleSetId,
                        ServerId = NewServerId,
                        ServerFolderId = Guid.Empty,
                        RootPathId = NewRootPathId,
                        SecurityId = Guid.NewGuid(),
                        SID = cReader.GetString(nSIDIdx)
                    };

                    // The SID is split on "|", and only the second part goes through
                    // UpgradeTranslations with the user-id key type. For example, "A|B" becomes
                    // "A|" plus the translated B. A SID without "|" gives a one-element array, so
                    // indexing [1] throws, and the catch block attaches and rethrows that
                    // exception.
                    string[] aSIDParts = Microsoft.VisualBasic.Strings.Split(NewSecurity.SID, "|");
                    string strAccountUserAlone = aSIDParts[1];

                    strAccountUserAlone = UpgradeTranslations(strAccountUserAlone, (int)SPICryptoLib.SPICrypto.Symmetric.eKeyType.kUserId);

                    NewSecurity.SID = aSIDParts[0] + "|" + strAccountUserAlone;

                    NewSecurity.GroupName = cReader.GetString(nGroupNameIdx);
                    NewSecurity.Permissions = cReader.GetInt32(nPermissionsIdx);
                    // Converted entries carry the time of the upgrade in UTC and the user
                    // "Upgrade", not the old audit values.
                    NewSecurity.AlterDate = DateTime.UtcNow;
                    NewSecurity.AlterUser = "Upgrade";
                    NewSecurity.Flags = cReader.GetInt32(nFlagsIDx);

                    // Entries match on DesktopFolderId, ServerFolderId, root node type,
                    // RootPathId, ServerId, RuleSetId and GroupName. ScheduleId, SID and Flags are
                    // not compared, and only the first match is used.
                    Security Existing1 = m_MigratedSecurity.Where(fn => (fn.DesktopFolderId == NewSecurity.DesktopFolderId && fn.ServerFolderId == NewSecurity.ServerFolderId && fn.DesktopRootNodeType == NewSecurity.DesktopRootNodeType && fn.RootPathId == NewSecurity.RootPathId && fn.ServerId == NewSecurity.ServerId && fn.RuleSetId == NewSecurity.RuleSetId && fn.GroupName == NewSecurity.GroupName)).FirstOrDefault();

                    // On a match only Permissions is taken from the new row; the existing entry's
                    // SID and Flags stay as they were. With no match, the new entry is appended.
                    if (Existing1 != null)
                    {
                        if (Existing1.Permissions != NewSecurity.Permissions)
                        {
                            Existing1.Permissions = NewSecurity.Permissions;
                        }
                    }
                    else
                    {
                        m_MigratedSecurity.Add(NewSecurity);
                    }

                }

                // Closing and nulling the reader here means the finally block only closes it on
                // the exception path and never closes it twice.
                if (cReader != null)
                {
                    cReader.Close();
                    cReader = null;
                }
            }
            catch (Exception InnerException)
            {
                _ = SPIBaseSource.SPI_AssertErrAttach(InnerException, "", "");
                throw;
            }
            finally
            {
                if (cReader != null)
                {
                    cReader.Close();
                    cReader = null;
                }


                SPIBaseSource.cSPI.SPIExit(EnterExitDepth);
            }
        }
        
	#endregion
    }
}
