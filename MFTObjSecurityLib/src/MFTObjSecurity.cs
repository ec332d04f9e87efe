/*
 * Works out which rights a Windows user's groups hold on a hub object (desktop folder, rule set,
 * server, schedule or root path) from cached Security rows, and creates and checks those rows.
 * GetUserGroups turns a Windows identity into a comma-separated, upper-case list of DOMAIN/NAME
 * and DOMAIN/{SID} names. EffectiveRights passes that list to GetPermissions, which loads the
 * Securities and DesktopFolders tables once, merges each group's flags across every level that
 * applies, and applies mask and implication rules. CreateDefaultSecurity builds full-access rows
 * for the current user and admin groups and seals each SID with EncryptSID, which DecryptSID and
 * VerifySecurityRecords later check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Security.Principal;
using System.Data;
using System.Reflection;
using MFTDbHubLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using static System.Math;
using SPICryptoLib;
using static SPICryptoLib.SPICrypto.Symmetric;
using WelreRix;
using static WelreRix.EntityHelper;

namespace MFTObjSecurityLib
{
    /// <summary>
    /// Each instance owns its own table caches, lookup caches and lock. EffectiveRights,
    /// GetPermissions and NeedReloadOfTables take LockShared before they touch the table caches or
    /// the cached result, and release it in their finally blocks.
    /// </summary>
    public class MFTObjSecurity
    {
        /// <summary>
        /// The logging base is stored in SPIBaseSource.cSPI before anything else, because SPIEnter,
        /// TraceDLLVersion and the SPICrypto constructor all go through it. Any failure is attached
        /// to the error trail and rethrown, and the exit trace runs in every case.
        /// </summary>
        public MFTObjSecurity(LandaRia.SPIBase clsSPI, SPIStdBaseWLib.SPIBaseW clsSPIW, MFTDbHubLib.MFTDbHub MFTDbLibRef)
        {
            int logid_ = 0;
            try
            {
                SPIBaseSource.cSPI = clsSPI;
                cSPIW = clsSPIW;
                // The handle SPIEnter returns must be the one passed to SPIExit in the finally
                // block, which closes this trace scope.
                logid_ = SPIBaseSource.cSPI.SPIEnter("MFTObjSecurity.New", LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                SPIBaseSource.cSPI.TraceDLLVersion();
                cCrypto = new SPICrypto(SPIBaseSource.cSPI);
                MFTDb = MFTDbLibRef;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }
        /// <summary>
        /// Prefix for the trace names passed to SPIEnter, giving for example
        /// "MFTObjSecurity.EffectiveRights".
        /// </summary>
        private const string ModuleName = "MFTObjSecurity";
        /// <summary>
        /// Permission mask that CreateDefaultSecurity writes into every default row and that
        /// SecurityRecordExists forces onto any matching row it finds.
        /// </summary>
        private const int AllAccess = 20543;

        
        #region Module scope variables
        /// <summary>
        /// Hub database that opens entity contexts and supplies HubId and SaveChanges.
        /// </summary>
        private MFTDbHub MFTDb;
        private SPICryptoLib.SPICrypto cCrypto;
        /// <summary>
        /// Supplies the native allocate and free pair that GetAccountBySIDType uses for its SID
        /// buffer.
        /// </summary>
        private SPIStdBaseWLib.SPIBaseW cSPIW;
        /// <summary>
        /// One lock guards SecuritiesList, DesktopFolderDictionary and the EffectiveRights_Last*
        /// result cache.
        /// </summary>
        private MELRADEXMutexTraced LockShared = new MELRADEXMutexTraced("m_LockShared");
        /// <summary>
        /// NotSet marks the one-entry result cache as empty. A cache hit requires a value other
        /// than NotSet, so after NeedReloadOfTables resets it the next call always recomputes.
        /// </summary>
        private SPIEnums.PermissionGrantedFlags EffectiveRights_LastEffectiveRights = SPIEnums.PermissionGrantedFlags.NotSet;
        /// <summary>
        /// Together with the other EffectiveRights_Last* fields, this forms the cache key. A call
        /// whose normalized group string and six ids all match these fields returns the stored
        /// rights.
        /// </summary>
        private string EffectiveRights_LastGroupString = "";
        private Guid EffectiveRights_LastRuleSetId = Guid.Empty;
        /// <summary>
        /// Null means not loaded. GetPermissions loads both tables when either one is null, and
        /// NeedReloadOfTables sets both back to null.
        /// </summary>
        private List<Security> SecuritiesList { get; set; } = null;
        /// <summary>
        /// Keyed by DesktopFolderId, so PermissionsForDesktopFolder can climb from a folder to its
        /// parents without querying the database.
        /// </summary>
        private Dictionary<Guid, DesktopFolder> DesktopFolderDictionary { get; set; } = null;

        private Guid EffectiveRights_LastDesktopFolderId = Guid.Empty;
        private MFTEnums.DesktopRootNodeTypes EffectiveRights_LastRootNodeType = MFTEnums.DesktopRootNodeTypes.Personal;
        private int EffectiveRights_LastServerId = 0;
        private Guid EffectiveRights_LastRootPathId = Guid.Empty;
        private Guid EffectiveRights_LastScheduleId = Guid.Empty;
        /// <summary>
        /// The last identity name GetUserGroups served and its group string. A cache hit is used
        /// only when the stored string is non-empty.
        /// </summary>
        private string GetUserGroups_GroupsForCurUser = "";
        private string GetUserGroups_LastUser = "";
        /// <summary>
        /// The same one-entry cache, kept separately for GetUserGroupsForWindowsId, so a caller
        /// passing another identity does not disturb GetUserGroups' cache.
        /// </summary>
        private string GetUserGroupsForWindowsId_GroupsForLastUser = "";
        private string GetUserGroupsForWindowsId_LastUser = "";
        #endregion

        #region public interfaces
        /// <summary>
        /// Drops both cached tables and the cached result while holding the lock. The next
        /// GetPermissions call then reloads from the database, and the next EffectiveRights call
        /// recomputes even when its key matches.
        /// </summary>
        public void NeedReloadOfTables(bool LoadSecurity, bool LoadDesktopFolders)
        {
            int logid_ = 0;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                LockShared.WaitOne();
                // The tables are nulled rather than refilled here; the reload happens lazily
                // inside GetPermissions, under the same lock.
                SecuritiesList = null;
                DesktopFolderDictionary = null;
                EffectiveRights_LastEffectiveRights = SPIEnums.PermissionGrantedFlags.NotSet;
            }
            catch(System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
                LockShared.ReleaseMutex();
            }
        }
        /// <summary>
        /// Fills whichever of the two caches is null, using one read-committed context. Its only
        /// caller, GetPermissions, already holds LockShared. If the table held two rows with the
        /// same DesktopFolderId, ToDictionary would throw; that exception is attached and rethrown.
        /// When the method returns normally, it returns true.
        /// </summary>
        private bool LoadSecurityAndDesktopFolderRecords()
        {
            int logid_ = 0;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSecurityAndDesktopFolderRecords", LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                // The context is disposed when the using block ends, so both queries are forced
                // into memory with ToList and ToDictionary inside it.
                using (MFTEntitiesWrapper EntitiesWrapper = MFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted,false))
                {
                    var EntitiesContext = EntitiesWrapper.MFTEntities;
                    if (SecuritiesList == null)
                        SecuritiesList = EntityHelper.ExecuteLinqQuery(() => (from s in EntitiesContext.Securities select s).ToList(), nameof(SecuritiesList));

                    if (DesktopFolderDictionary == null)
                        DesktopFolderDictionary = EntityHelper.ExecuteLinqQuery(() => (from f in EntitiesContext.DesktopFolders select f).ToDictionary(x => x.DesktopFolderId), nameof(DesktopFolderDictionary));
                }
                return true;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }

        }
        /// <summary>
        /// Returns the union of rights that the groups in GroupString hold on the object named by
        /// the ids. On a cache miss, it records the new key, asks GetPermissions for the per-group
        /// map, ORs the entries whose names appear in the list, and then reapplies the mask and
        /// implication rules to that union, so a mask flag held by any one group strips rights
        /// granted through another.
        /// </summary>
        public SPIEnums.PermissionGrantedFlags EffectiveRights(
            Guid DesktopFolderId, 
            Guid RuleSetId, 
            MFTEnums.DesktopRootNodeTypes RootNodeType, 
            int ServerId, 
            Guid RootPathId, 
            Guid ScheduleId, 
            string GroupString = null)
        {
            int logid_ = 0;
            // Starts with no bits set. The finally block stores the final value as the cached
            // result.
            SPIEnums.PermissionGrantedFlags PermissionGranted = SPIEnums.PermissionGrantedFlags.NotSet;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".EffectiveRights", LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                // GetPermissions takes LockShared again while it is held here, so this nesting
                // relies on the lock letting its current owner enter again.
                LockShared.WaitOne();
                // With no group string given, the current Windows user's list from GetUserGroups
                // is used; it is already upper-case.
                if (GroupString == null)
                    GroupString = GetUserGroups();
                else
                {
                    // Upper-casing makes a supplied list comparable with the cache key and with
                    // the upper-case names GetUserGroups produces.
                    GroupString = GroupString.ToUpperInvariant();
                    // A leading '*' is read as an encoded list and decoded with TranslateFrom mode
                    // 0, the same mode GetEncryptedUserGroups encodes with.
                    if (GroupString.StartsWith("*"))
                        GroupString = TranslateFrom(GroupString, 0);
                }
                // An empty or missing list becomes a single sentinel name. It goes through the
                // same lookup as any other name and adds rights only if a Security row carries
                // that exact group name.
                if ((GroupString??string.Empty).Length == 0)
                    GroupString = "'<NoGroup>'";
                // For example, the same group list asking twice about one folder with identical
                // ids skips GetPermissions the second time. A result that came out NotSet (no
                // group matched) is never served from the cache, so that case is recomputed on
                // every call.
                if (GroupString == EffectiveRights_LastGroupString 
                    && RuleSetId == EffectiveRights_LastRuleSetId
                    && DesktopFolderId == EffectiveRights_LastDesktopFolderId
                    && RootNodeType == EffectiveRights_LastRootNodeType
                    && ServerId == EffectiveRights_LastServerId
                    && RootPathId == EffectiveRights_LastRootPathId
                    && ScheduleId == EffectiveRights_LastScheduleId
                    && EffectiveRights_LastEffectiveRights != SPIEnums.PermissionGrantedFlags.NotSet)
                {
                    PermissionGranted = EffectiveRights_LastEffectiveRights;
                    return PermissionGranted;
                }
                
                // The key is written before the rights are computed; the matching value is stored
                // in the finally block once the computation ends.
                EffectiveRights_LastGroupString = GroupString;
                EffectiveRights_LastDesktopFolderId = DesktopFolderId;
                EffectiveRights_LastRuleSetId = RuleSetId;
                EffectiveRights_LastRootNodeType = RootNodeType;
                EffectiveRights_LastServerId = ServerId;
                EffectiveRights_LastRootPathId = RootPathId;
                EffectiveRights_LastScheduleId = ScheduleId;

                var Permissions = GetPermissions(RootNodeType,DesktopFolderId,RuleSetId,RootPathId,ScheduleId,ServerId);
                // Each entry is a full key such as "HOST/ADMINISTRATORS" or "HOST/{S-1-5-32-544}".
                // A group therefore matches either by name or by the SID key that
                // UpdatePermissionForGroup adds for every row.
                var GroupArray = GroupString.Split(new char[] { ',' });

                foreach (string CurGroup in GroupArray)
                {
                    // Names with no rows add nothing; the ContainsKey check keeps them from
                    // raising KeyNotFoundException.
                    if (Permissions.ContainsKey(CurGroup))
                        PermissionGranted |= Permissions[CurGroup];
                }

                // Order matters. FullControl is expanded first, masks then strip bits, and implied
                // rights are added last from what survived. For example, Write together with
                // MaskRunNextGen loses Write at the MaskRunNextGen step, so the Write-to-Edit step
                // below no longer fires, and Edit stays only if some group granted it directly.
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.FullControl))
                    PermissionGranted |= SPIEnums.PermissionGrantedFlags.MFTFullAccess;
                // HasFlag is true only when every bit of the tested value is set, so a multi-bit
                // mask applies only when all of its bits are present.
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskAll))
                    PermissionGranted &= ~SPIEnums.PermissionGrantedFlags.FullControl;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskNextGen_All))
                    PermissionGranted &= ~SPIEnums.PermissionGrantedFlags.NextGen_All;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskCreateTransfer))
                    PermissionGranted &= ~SPIEnums.PermissionGrantedFlags.WriteACL;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskSchedule))
                    PermissionGranted &= ~SPIEnums.PermissionGrantedFlags.WriteOwner;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskCreateNextGen))
                    PermissionGranted &= ~(SPIEnums.PermissionGrantedFlags.Move | SPIEnums.PermissionGrantedFlags.WriteOwner);
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskRunNextGen))
                    PermissionGranted &= ~SPIEnums.PermissionGrantedFlags.Write;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.MaskSendReceive))
                    PermissionGranted &= ~(SPIEnums.PermissionGrantedFlags.Write | SPIEnums.PermissionGrantedFlags.Edit | SPIEnums.PermissionGrantedFlags.WriteACL);


                // Implications run after the masks: WriteACL and Write each bring Edit, and
                // WriteOwner brings Move.
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.WriteACL))
                    PermissionGranted |= SPIEnums.PermissionGrantedFlags.Edit;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.WriteOwner))
                    PermissionGranted |= SPIEnums.PermissionGrantedFlags.Move;
                if (PermissionGranted.HasFlag(SPIEnums.PermissionGrantedFlags.Write))
                    PermissionGranted |= SPIEnums.PermissionGrantedFlags.Edit;

                return PermissionGranted;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // The cache value is written here on every exit path, including the hit path,
                // where it rewrites the same value. The key fields are logged only when the log is
                // active, and the lock is released last.
                EffectiveRights_LastEffectiveRights = PermissionGranted;
                if ( SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"EffectiveRights={PermissionGranted.ToString()}, RootNodeType={RootNodeType}, DesktopFolderId={DesktopFolderId}"+Environment.NewLine+
                                                         $"RuleSetId={RuleSetId}, ServerId={ServerId:n0}"+Environment.NewLine+
                                                         $"ScheduleId={ScheduleId}, RootPathId={RootPathId}");
                SPIBaseSource.cSPI.SPIExit(logid_);
                LockShared.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds a map from each group key to its flags for one object, ORing every Security row
        /// that applies. Desktop-root rows are added for any root other than Desktop. Then either
        /// the folder chain or the root node's own rows are added, followed by rows for the server,
        /// schedule, rule set and root path, each only when its id is non-zero or non-empty. Each
        /// group's flags then go through the same masks and implications as EffectiveRights, plus
        /// the ImportExport rules.
        /// </summary>
        public Dictionary<string, SPIEnums.PermissionGrantedFlags> GetPermissions(MFTEnums.DesktopRootNodeTypes RootNodetype, Guid DesktopFolderId, Guid RuleSetId, Guid RootPathId, Guid ScheduleId, int ServerId)
        {
            Dictionary<string, SPIEnums.PermissionGrantedFlags> Permissions = null;
            int logid_ = 0;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetPermissions", LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                LockShared.WaitOne();
                // The tables load lazily here, inside the lock, so callers never see a half-filled
                // cache.
                if (SecuritiesList == null || DesktopFolderDictionary == null)
                    LoadSecurityAndDesktopFolderRecords();
                // The size of 256 only pre-sizes the map. OrdinalIgnoreCase makes "host/admins"
                // and "HOST/ADMINS" one key.
                var InternalPermissions = new Dictionary<string, SPIEnums.PermissionGrantedFlags>(256, StringComparer.OrdinalIgnoreCase);
                //for have/want desktop type permissions
                if(RootNodetype != MFTEnums.DesktopRootNodeTypes.Desktop)
                {
                    // For a Desktop root, Desktop-level rows come in through the root-level branch
                    // below or at the top of the folder walk instead.
                    var DesktopNodeSecurity = (from s in SecuritiesList where s.DesktopRootNodeType == (int)MFTEnums.DesktopRootNodeTypes.Desktop select s).ToList();
                    foreach (var EntityRow in DesktopNodeSecurity)
                        UpdatePermissionForGroup(InternalPermissions, EntityRow);
                        
                }
                //for have/want specific desktop folder permissions
                if (DesktopFolderId != Guid.Empty)
                    PermissionsForDesktopFolder(DesktopFolderId, RootNodetype, InternalPermissions);
                else
                {
                    if (RootNodetype != MFTEnums.DesktopRootNodeTypes.Personal)
                    {
                        var RootNodeSecurity = (from s in SecuritiesList where s.DesktopRootNodeType == (int)RootNodetype select s).ToList();
                        foreach (var EntityRow in RootNodeSecurity)
                            UpdatePermissionForGroup(InternalPermissions, EntityRow);
                    }
                }
                //for have/want specific server permissions
                if (ServerId != 0)
                {
                    // A ServerId of 0 means no server, so server rows are consulted only for a
                    // real id.
                    var ServerSecurity = (from s in SecuritiesList where s.ServerId == ServerId select s).ToList();
                    foreach (var EntityRow in ServerSecurity)
                        UpdatePermissionForGroup(InternalPermissions, EntityRow);
                }
                //for have/want specific Schedule permissions
                if (ScheduleId != Guid.Empty)
                {
                    // Rows are matched on the exact ScheduleId; an empty Guid skips this level.
                    var ScheduleSecurity = (from s in SecuritiesList where s.ScheduleId == ScheduleId select s).ToList();
                    foreach (var EntityRow in ScheduleSecurity)
                        UpdatePermissionForGroup(InternalPermissions, EntityRow);
                }
                //for have/want specific Rule set permissions
                if (RuleSetId != Guid.Empty)
                {
                    // Rule set rows join the same per-group map, so a group's rights from every
                    // level end up ORed together.
                    var RuleSetSecurity = (from s in SecuritiesList where s.RuleSetId == RuleSetId select s).ToList();
                    foreach (var EntityRow in RuleSetSecurity)
                        UpdatePermissionForGroup(InternalPermissions, EntityRow);
                }
                //for have/want specific RootPath permissions
                if (RootPathId != Guid.Empty)
                {
                    // Root path rows are the last level merged before the flags are adjusted per
                    // group.
                    var RootPathSecurity = (from s in SecuritiesList where s.RootPathId == RootPathId select s).ToList();
                    foreach (var EntityRow in RootPathSecurity)
                        UpdatePermissionForGroup(InternalPermissions, EntityRow);
                }
                // The adjusted flags go into a new map with the same comparer. Add cannot collide,
                // because the source keys are already unique under that comparer.
                var ReturnPermissions = new Dictionary<string, SPIEnums.PermissionGrantedFlags>(256, StringComparer.OrdinalIgnoreCase);
                foreach (var curGroup in InternalPermissions)
                {
                    var RetPerm = curGroup.Value;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.FullControl))
                        RetPerm |= SPIEnums.PermissionGrantedFlags.MFTFullAccess;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskAll))
                        RetPerm &= ~SPIEnums.PermissionGrantedFlags.FullControl;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskNextGen_All))
                        RetPerm &= ~SPIEnums.PermissionGrantedFlags.NextGen_All;
                    // Unlike EffectiveRights, MaskCreateTransfer here also strips ImportExport,
                    // and MaskImportExport is applied as a separate step.
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskCreateTransfer))
                        RetPerm &= ~(SPIEnums.PermissionGrantedFlags.ImportExport | SPIEnums.PermissionGrantedFlags.WriteACL);
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskSchedule))
                        RetPerm &= ~SPIEnums.PermissionGrantedFlags.WriteOwner;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskCreateNextGen))
                        RetPerm &= ~(SPIEnums.PermissionGrantedFlags.Move | SPIEnums.PermissionGrantedFlags.WriteOwner);
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskImportExport))
                        RetPerm &= ~SPIEnums.PermissionGrantedFlags.ImportExport;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskRunNextGen))
                        RetPerm &= ~SPIEnums.PermissionGrantedFlags.Write;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.MaskSendReceive))
                        RetPerm &= ~(SPIEnums.PermissionGrantedFlags.Write | SPIEnums.PermissionGrantedFlags.Edit | SPIEnums.PermissionGrantedFlags.WriteACL);
                    // WriteACL brings Edit, WriteOwner brings Move, ImportExport brings WriteACL,
                    // and Write brings Edit, each checked in this order against the masked value.
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.WriteACL))
                        RetPerm |= SPIEnums.PermissionGrantedFlags.Edit;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.WriteOwner))
                        RetPerm |= SPIEnums.PermissionGrantedFlags.Move;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.ImportExport))
                        RetPerm |= SPIEnums.PermissionGrantedFlags.WriteACL;
                    if (RetPerm.HasFlag(SPIEnums.PermissionGrantedFlags.Write))
                        RetPerm |= SPIEnums.PermissionGrantedFlags.Edit;
                    // Keys stay exactly as UpdatePermissionForGroup stored them: the upper-case
                    // group name and the COMPUTER/{SID} form.
                    ReturnPermissions.Add(curGroup.Key, RetPerm);
                }
                return ReturnPermissions;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
                LockShared.ReleaseMutex();
            }
        }
        /// <summary>
        /// Adds a folder's own rows to the map. Only if that folder's Flags include
        /// PropagateRightsToSubFolders does it recurse to the parent with the same map. At the top
        /// (empty ParentFolderId), it adds the root node's rows, unless the root is Personal. For
        /// example, with C propagating, B not propagating and A above B, asking about C adds the
        /// rows of C and B but not those of A. An unknown folder id ends the walk silently. Both
        /// caches must already be loaded.
        /// </summary>
        private void PermissionsForDesktopFolder(Guid DesktopFolderId, MFTEnums.DesktopRootNodeTypes RootNodetype, Dictionary<string, SPIEnums.PermissionGrantedFlags> Permissions)
        {
            try
            {
                DesktopFolder EntityRow = null;
                if (!DesktopFolderDictionary.TryGetValue(DesktopFolderId, out EntityRow))
                    return;
                List<Security> DesktopFolderSecurity = (from s in SecuritiesList where s.DesktopFolderId == DesktopFolderId select s).ToList();
                foreach (var SecurityEntityRow in DesktopFolderSecurity)
                    UpdatePermissionForGroup(Permissions, SecurityEntityRow);
                // The flag is read from the folder being visited, so each level decides whether
                // its parent's rights flow down to it.
                if ((EntityRow.Flags & (int)MFTEnums.DesktopFolderFlags.PropagateRightsToSubFolders) != 0)
                {
                    if (EntityRow.ParentFolderId != Guid.Empty)
                        PermissionsForDesktopFolder(EntityRow.ParentFolderId, RootNodetype, Permissions);
                    else
                    {
                        if (RootNodetype != MFTEnums.DesktopRootNodeTypes.Personal)
                        {
                            List<Security> DesktopRootNodeSecurity = (from s in SecuritiesList where s.DesktopRootNodeType == (int)RootNodetype select s).ToList();
                            foreach (var SecurityEntityRow in DesktopRootNodeSecurity)
                                UpdatePermissionForGroup(Permissions, SecurityEntityRow);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
        }
        /// <summary>
        /// Merges one row's flags under two keys: the upper-case group name and COMPUTER/{SID}. For
        /// example, GroupName "host/Admins" with SID "S-1-5-32-544|…" adds to "HOST/ADMINS" and to
        /// "HOST/{S-1-5-32-544}". Existing entries are ORed, never replaced.
        /// </summary>
        void UpdatePermissionForGroup(Dictionary<string, SPIEnums.PermissionGrantedFlags> Permissions, MFTDbHubLib.Security SecurityEntity)
        {
            SPIEnums.PermissionGrantedFlags NewPermissions = (SPIEnums.PermissionGrantedFlags)SecurityEntity.Permissions;
            string GroupName = SecurityEntity.GroupName.ToUpperInvariant();
            if (!Permissions.ContainsKey(GroupName))
                Permissions.Add(GroupName, NewPermissions);
            else
                Permissions[GroupName] |= NewPermissions;
            // The computer or domain part is whatever comes before the first '/'. A name without
            // '/' gives an empty part and a key such as "/{S-1-5-32-544}".
            int iSlash = GroupName.IndexOf("/");
            string ComputerName = "";
            if (iSlash != -1)
                ComputerName = GroupName.Substring(0, iSlash);
            // Only the text before the first '|' is used, so the sealed suffix written by
            // EncryptSID never reaches the key.
            string GroupId = SecurityEntity.SID.Split('|')[0].ToUpperInvariant();
            string wellKnownName = $"{ComputerName}/{{{GroupId}}}";
            if (!Permissions.ContainsKey(wellKnownName))
                Permissions.Add(wellKnownName, NewPermissions);
            else
                Permissions[wellKnownName] |= NewPermissions;
        }
        /// <summary>
        /// Reads every Security row fresh, as a local list that leaves the cache alone, and runs
        /// DecryptSID on each. For every row that fails, the pending error is cleared and the group
        /// name is logged. Returns false only when an exception escapes the loop.
        /// </summary>
        public bool VerifySecurityRecords()
        {
            int logid_ = 0;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".VerifySecurityRecords", LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                string SID = "";
                using (MFTEntitiesWrapper EntitiesWrapper = MFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
                {
                    var EntitiesContext = EntitiesWrapper.MFTEntities;
                    var SecuritiesList = EntityHelper.ExecuteLinqQuery(() => (from s in EntitiesContext.Securities select s).ToList(), "CurSecuritiesList");
                    foreach (var SecurityEntityRow in SecuritiesList)
                    {
                        // DecryptSID returns false both on a mismatch and on an exception it
                        // caught itself. Clearing the error keeps one bad row from leaving an
                        // error pending while the loop continues.
                        if (!DecryptSID(ref SID, SecurityEntityRow))
                        {
                            SPIBaseSource.cSPI.SPI_ErrClear();
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"Invalid security record deleted.  Group={SecurityEntityRow.GroupName}");
                        }
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }

        /// <summary>
        /// Seals a SID to its row. It keeps only the text before the first '|', builds a check
        /// number from the row's ids, Flags and AlterDate, joins that number, GroupName and
        /// Permissions with '|', encodes the result with TranslateTo mode 3 and appends it after a
        /// '|'. Changing any of those fields without calling this again makes DecryptSID reject the
        /// row. Returns an empty string on any exception.
        /// </summary>
        public string EncryptSID(string SID, MFTDbHubLib.Security SecurityEntity)
        {
            try
            {
                // "S-1-1-0" stays as it is, "S-1-1-0|old" becomes "S-1-1-0", and "|old" becomes
                // empty, so an already sealed value is not sealed twice.
                if (SID.IndexOf("|") > 0)
                    SID = SID.Split(new char[] { '|' })[0];
                else if (SID.IndexOf("|") == 0)
                    SID = "";
                
                // Each id shrinks to the sum of its 16 bytes, a value from 0 to 4080 (see
                // GuidToInteger).
                int DesktopFolderId       =        GuidToInteger(SecurityEntity.DesktopFolderId);
                int  RuleSetId            =        GuidToInteger(SecurityEntity.RuleSetId);
                int SecurityId            =        GuidToInteger(SecurityEntity.SecurityId);
                // checked covers only the sum; the date part is ((Day*Month)*Year)%13 plus
                // (Day*Year)/57 in integer arithmetic. For example, folder, rule set and security
                // sums of 100, 200 and 300 with Flags 0 give (100+200+0+300)*(300%7000) = 600*300
                // = 180000 before the date terms are added.
                int NewNumber             = ( checked (DesktopFolderId + RuleSetId + SecurityEntity.Flags + SecurityId)*(SecurityId % 7000)+
                                             (checked(SecurityEntity.AlterDate.Day * SecurityEntity.AlterDate.Month) * SecurityEntity.AlterDate.Year % 13) + (SecurityEntity.AlterDate.Day *SecurityEntity.AlterDate.Year / 57));                                                                  
                string NewNumberString = NewNumber.ToString();
                // GroupName and Permissions travel inside the sealed part so DecryptSID can
                // compare them with the row. A GroupName containing '|' would split into more than
                // three parts and fail that check.
                string NewExtraData = NewNumberString+"|"+SecurityEntity.GroupName + "|" + SecurityEntity.Permissions.ToString();
                
                string PrivateData = TranslateTo(NewExtraData, 3);
                string RetValue = SID + "|" + PrivateData;
                return RetValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return "";
            }
        }
        /// <summary>
        /// Puts the plain SID part into SID and reports whether the sealed part still matches the
        /// row. A null, empty or '|'-free SID column counts as valid and is passed through
        /// unchanged. Otherwise the decoded text must have exactly three parts: a check number
        /// equal to the one recomputed from the row, the row's exact GroupName, and its
        /// Permissions. Any exception, such as text that cannot be decoded, gives false.
        /// </summary>
        bool DecryptSID(ref string SID, MFTDbHubLib.Security SecurityEntity)
        {
            try
            {
                if ((SecurityEntity.SID ?? string.Empty).Length == 0 || SecurityEntity.SID.IndexOf("|")<0)
                {
                    SID = SecurityEntity.SID;
                    return true;
                }
                string[] SIDParts = SecurityEntity.SID.Split(new char[] { '|' });
                SID = SIDParts[0];
                // Only the segment between the first and second '|' is decoded; anything after a
                // further '|' is ignored.
                SIDParts = TranslateFrom(SIDParts[1], 3).Split(new char[] { '|' });
                int DesktopFolderId = GuidToInteger(SecurityEntity.DesktopFolderId);
                int RuleSetId       = GuidToInteger(SecurityEntity.RuleSetId);
                int SecurityId      = GuidToInteger(SecurityEntity.SecurityId);
                // This must stay identical to the formula in EncryptSID, or every sealed row would
                // fail verification.
                int CheckNumber     = (checked (DesktopFolderId + RuleSetId + SecurityEntity.Flags + SecurityId) * (SecurityId % 7000) +
                                             (checked(SecurityEntity.AlterDate.Day * SecurityEntity.AlterDate.Month) * SecurityEntity.AlterDate.Year % 13) + (SecurityEntity.AlterDate.Day * SecurityEntity.AlterDate.Year / 57));
                if (SIDParts.Length !=3)
                    return false;   //return warning that it's old or created and varied on an old hub
                int parsedChecksum = 0;
                if (!int.TryParse(SIDParts[0], out parsedChecksum) || parsedChecksum != CheckNumber)
                    return false;
                // Ordinal, case-sensitive comparison: a row whose GroupName changed only in case
                // no longer verifies.
                if (SIDParts[1] != SecurityEntity.GroupName)
                    return false;
                int parsedPermissions = 0;
                if (!int.TryParse(SIDParts[2], out parsedPermissions) || parsedPermissions != SecurityEntity.Permissions)
                    return false;
                return true;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return false;
            }
        }
        /// <summary>
        /// Sums the 16 bytes from ToByteArray. The result runs from 0 (Guid.Empty) to 16*255 =
        /// 4080, so the checked addition cannot overflow, and the byte order ToByteArray uses does
        /// not change the sum.
        /// </summary>
        int GuidToInteger(Guid guidtoconvert)
        {
            int r = 0;
            r=0;
            foreach (byte b in guidtoconvert.ToByteArray()) { r = checked(r + unchecked((int)Convert.ToUInt32(b))); }
            return r;
        }
        /// <summary>
        /// Builds AllAccess Security rows for one object. It always covers the current user, adds
        /// the local Administrators group and, on a domain, Domain Admins, and adds Everyone for
        /// one program id. Each candidate is first looked up with SecurityRecordExists; only
        /// missing ones are created and returned, with their SIDs sealed by EncryptSID. Exceptions
        /// are attached, and the rows built so far are returned.
        /// </summary>
        public List<Security> CreateDefaultSecurity(MFTEnums.DesktopRootNodeTypes RootNodeType, Guid DesktopFolderId, Guid RuleSetId, Guid RootPathId, Guid ServerFolderId, Guid ScheduleId, int ServerId)
        {
            int logid_ = 0;
            
            WinAPIs.WellKnownSidInfo AccountInfoAdmin= new WinAPIs.WellKnownSidInfo();
            string DomainName = null;
            string LocalComputerName = null;
            
            string EveryoneAccount = null;
            string CurrentUser = "";    //user has given permissions rights even if only read only
            string AdministratorGroupAccount = null;
            string DomainAdminGroupAccount = "";
            bool OnDomain = false;
            var RetValue = new List<Security>();
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                // When the user's domain name is null or equals the computer name (ignoring case),
                // the account is treated as local; otherwise a domain is assumed.
                DomainName = System.Environment.UserDomainName;
                LocalComputerName = MachineName.LocalMachine.ComputerName;
                if (DomainName == null || string.Compare(DomainName, LocalComputerName, true) == 0)
                {
                    DomainName = LocalComputerName;    //assuming workgroup.  this does not work on a domain client
                    OnDomain = false;
                }
                else
                    OnDomain = true;
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"DomainName = {DomainName},ComputerName = {LocalComputerName}, OnDomain = {OnDomain}");
                // Uses "DOMAIN/USER" with a forward slash, the form used by group names and WinNT
                // directory paths.
                CurrentUser = DomainName + "/" + System.Environment.UserName;
                try
                {
                    // The Administrators SID is built with no domain, and its resolved name is
                    // prefixed with the local computer name. A failure leaves an empty string, so
                    // that row is skipped below.
                    AccountInfoAdmin = GetAccountBySIDType(WinAPIs.WELL_KNOWN_SID_TYPE.WinBuiltinAdministratorsSid, "");
                    AdministratorGroupAccount = LocalComputerName + "/" + AccountInfoAdmin.UserName;
                }
                catch (System.Exception ex)
                {
                    AdministratorGroupAccount = "";
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Exception adding AdministratorsSid. ex - " + SPIException.SPI_ExceptionMessage(ex));
                }
                if (OnDomain)
                {
                    try
                    {
                        // Domain Admins is a domain-relative SID, so the domain name is passed to
                        // find the domain's SID first.
                        AccountInfoAdmin = GetAccountBySIDType(WinAPIs.WELL_KNOWN_SID_TYPE.WinAccountDomainAdminsSid, DomainName);
                        DomainAdminGroupAccount = DomainName + "/" + AccountInfoAdmin.UserName;
                    }
                    catch (System.Exception ex)
                    {
                        DomainAdminGroupAccount = "";
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Exception adding DomainAdminSid. ex - " + SPIException.SPI_ExceptionMessage(ex));
                    }
                }
                using (MFTEntitiesWrapper EntitiesWrapper = MFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted,false))
                {
                    var EntitiesContext = EntitiesWrapper.MFTEntities;
                    
                    //Add the security entry for the current user
                    var response = SecurityRecordExists(CurrentUser, AllAccess, DesktopFolderId, ServerFolderId, EntitiesContext, RuleSetId, (int)RootNodeType, RootPathId, ServerId, ScheduleId);
                    // An existing row has already had its Permissions set to AllAccess by
                    // SecurityRecordExists; only a missing row leads to a new entity.
                    if (!response.RecordExists)
                    {
                        // SecurityId and AlterDate are set before EncryptSID, because both feed
                        // the check number it seals into SID.
                        Security NewSecurityEntity = new Security
                        {
                            DesktopRootNodeType = (int)RootNodeType,
                            RootPathId = RootPathId,
                            DesktopFolderId = DesktopFolderId,
                            ServerFolderId = ServerFolderId,
                            ServerId = ServerId,
                            ScheduleId = ScheduleId,
                            RuleSetId = RuleSetId,
                            SecurityId = Guid.NewGuid(),
                            Flags = 0,
                            AlterDate = DateTime.UtcNow,
                            AlterUser = Environment.UserDomainName + "\\" + Environment.UserName,
                            AlterHubId = MFTDb.HubId,
                            Permissions = AllAccess,
                            GroupName = CurrentUser,
                        };
                        string groupName = NewSecurityEntity.GroupName;     //out variable fix stupid property issue
                        // An empty string comes back when the account cannot be found; EncryptSID
                        // then stores a value with an empty SID part before the '|'.
                        var SidString = GetAccountSIDFromDE(ref groupName);
                        NewSecurityEntity.SID = EncryptSID(SidString, NewSecurityEntity);
                        NewSecurityEntity.GroupName = groupName;
                        RetValue.Add(NewSecurityEntity);
                    }
                    // An empty AdministratorGroupAccount means the lookup above failed, so no row
                    // is attempted.
                    if (AdministratorGroupAccount.Length > 0)
                    {
                        response = SecurityRecordExists(AdministratorGroupAccount, AllAccess, DesktopFolderId, ServerFolderId, EntitiesContext, RuleSetId, (int)RootNodeType, RootPathId, ServerId, ScheduleId);
                        if (!response.RecordExists)
                        {
                            Security NewSecurityEntity = new Security
                            {
                                DesktopRootNodeType = (int)RootNodeType,
                                RootPathId = RootPathId,
                                DesktopFolderId = DesktopFolderId,
                                ServerFolderId = ServerFolderId,
                                ServerId = ServerId,
                                ScheduleId = ScheduleId,
                                RuleSetId = RuleSetId,
                                SecurityId = Guid.NewGuid(),
                                Flags = 0,
                                AlterDate = DateTime.UtcNow,
                                AlterUser = Environment.UserDomainName + "\\" + Environment.UserName,
                                AlterHubId = MFTDb.HubId,
                                Permissions = AllAccess,
                                GroupName = AdministratorGroupAccount
                            };
                            string groupName = NewSecurityEntity.GroupName;     //out variable fix stupid property issue
                            var SidString = GetAccountSIDFromDE(ref groupName);
                            NewSecurityEntity.SID = EncryptSID(SidString, NewSecurityEntity);
                            NewSecurityEntity.GroupName = groupName;
                            RetValue.Add(NewSecurityEntity);
                        }
                    }
                    // Set only on a domain and only when the Domain Admins lookup succeeded.
                    if (DomainAdminGroupAccount.Length > 0)
                    {
                        response = SecurityRecordExists(DomainAdminGroupAccount, AllAccess, DesktopFolderId, ServerFolderId, EntitiesContext, RuleSetId, (int)RootNodeType, RootPathId, ServerId, ScheduleId);
                        if (!response.RecordExists)
                        {
                            Security NewSecurityEntity = new Security
                            {
                                DesktopRootNodeType = (int)RootNodeType,
                                RootPathId = RootPathId,
                                DesktopFolderId = DesktopFolderId,
                                ServerFolderId = ServerFolderId,
                                ServerId = ServerId,
                                ScheduleId = ScheduleId,
                                RuleSetId = RuleSetId,
                                SecurityId = Guid.NewGuid(),
                                Flags = 0,
                                AlterDate = DateTime.UtcNow,
                                AlterUser = Environment.UserDomainName + "\\" + Environment.UserName,
                                AlterHubId = MFTDb.HubId,
                                Permissions = AllAccess,
                                GroupName = DomainAdminGroupAccount
                            };

                            string groupName = NewSecurityEntity.GroupName;     //out variable fix stupid property issue
                            var SidString = GetAccountSIDFromDE(ref groupName);
                            NewSecurityEntity.SID = EncryptSID(SidString, NewSecurityEntity);
                            NewSecurityEntity.GroupName = groupName;
                            RetValue.Add(NewSecurityEntity);
                        }
                    }
                    // The Everyone row is added only under this program id. It uses the well-known
                    // Everyone SID S-1-1-0 directly, with no directory lookup.
                    if (SPIBaseSource.cSPI.SPIProgramId == LandaRia.SPIBase.SPIProgramIds.MFTSpoofingServiceLib)
                    {
                        EveryoneAccount = "Everyone";
                        if (EveryoneAccount.Length > 0)
                        {
                            response = SecurityRecordExists(EveryoneAccount, AllAccess, DesktopFolderId, ServerFolderId, EntitiesContext, RuleSetId, (int)RootNodeType, RootPathId, ServerId, ScheduleId);
                            if (!response.RecordExists)
                            {
                                Security NewSecurityEntity = new Security
                                {
                                    DesktopRootNodeType = (int)RootNodeType,
                                    RootPathId = RootPathId,
                                    DesktopFolderId = DesktopFolderId,
                                    ServerFolderId = ServerFolderId,
                                    ServerId = ServerId,
                                    ScheduleId = ScheduleId,
                                    RuleSetId = RuleSetId,
                                    SecurityId = Guid.NewGuid(),
                                    Flags = 0,
                                    AlterDate = DateTime.UtcNow,
                                    AlterUser = Environment.UserDomainName + "\\" + Environment.UserName,
                                    AlterHubId = MFTDb.HubId,
                                    Permissions = AllAccess,
                                    GroupName = EveryoneAccount,
                                };
                                NewSecurityEntity.SID = EncryptSID("S-1-1-0", NewSecurityEntity);
                                RetValue.Add(NewSecurityEntity);
                            }
                        }
                    }
                    // This saves the permission changes SecurityRecordExists made on rows loaded
                    // through this context. The new entities are only returned in RetValue; they
                    // are not added to the context here.
                    MFTDb.SaveChanges(EntitiesContext);
                }
                return RetValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // Returns whatever rows were built before the failure.
                return RetValue;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }
        /// <summary>
        /// Result of SecurityRecordExists: whether a matching row was found, and whether its
        /// Permissions had to be changed.
        /// </summary>
        class SecurityRecordExistsResponse
        {
            public bool RecordExists { get; set; } = false;
            public bool RecordUpdated { get; set; } = false;
        }
        /// <summary>
        /// Finds the first row whose folder, server folder, root node type, root path, server, rule
        /// set, schedule and group name all equal the arguments. If it is found with different
        /// Permissions, they are overwritten on the tracked entity, which reaches the database only
        /// when the caller saves the context. On an exception the response stays at RecordExists
        /// false, which makes CreateDefaultSecurity create a new row.
        /// </summary>
        private SecurityRecordExistsResponse SecurityRecordExists(string GroupName, 
            int NewPermissions, 
            Guid DesktopFolderId, 
            Guid ServerFolderId, 
            MftEntities EntitiesContext, 
            Guid RuleSetId, 
            int DesktopRootNodeType, 
            Guid RootPathId, 
            int ServerId,
            Guid ScheduleId)
        {
            var RetValue = new SecurityRecordExistsResponse();
            try
            {
                var SecurityEntity = EntityHelper.ExecuteLinqQuery(() => (from fn in EntitiesContext.Securities
                    where fn.DesktopFolderId == DesktopFolderId && fn.ServerFolderId == ServerFolderId &&
                          fn.DesktopRootNodeType == DesktopRootNodeType &&
                          fn.RootPathId == RootPathId && fn.ServerId == ServerId && fn.RuleSetId == RuleSetId &&
                          fn.ScheduleId == ScheduleId && fn.GroupName == GroupName
                    select fn).FirstOrDefault(), (string)null);
                if (SecurityEntity != null)
                {
                    if (SecurityEntity.Permissions != NewPermissions)
                    {
                        SecurityEntity.Permissions = NewPermissions;
                        RetValue.RecordUpdated = true;
                    }
                    RetValue.RecordExists = true;
                }
                return RetValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return RetValue;
            }
        }

        /// <summary>
        /// Resolves a well-known SID type to its string form, account name, domain and SID use. For
        /// a non-empty domain it finds a domain controller and reads the domain id from user modals
        /// level 2. With an empty domain it passes a null domain id, which suits built-in SIDs such
        /// as Administrators. It throws if a network call fails.
        /// </summary>
        public WinAPIs.WellKnownSidInfo GetAccountBySIDType(WinAPIs.WELL_KNOWN_SID_TYPE SidType, string DomainName)
        {
            var RetValue = new WinAPIs.WellKnownSidInfo(); ;
            int logid_ = 0;
            int result = 0;
            IntPtr pDCName = IntPtr.Zero;
            string strDCName = null;
            IntPtr pbDomainUsersData = IntPtr.Zero;
            WinAPIs.USER_MODALS_INFO_2 ModalsInfo = new WinAPIs.USER_MODALS_INFO_2();
            IntPtr domainSid = IntPtr.Zero;
            int pcbDomainSid = 512;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                if (DomainName.Length>0)
                {
                    // The DC name buffer is copied into a managed string and freed at once;
                    // pDCName is zeroed so it is not freed twice.
                    result = WinAPIs.NetGetDCName(null, DomainName, ref pDCName);
                    if (result == 0) //Success = 0
                    {
                        strDCName = Marshal.PtrToStringUni(pDCName);
                        WinAPIs.NetApiBufferFree(pDCName);
                        pDCName = IntPtr.Zero;
                    }
                    else
                    {
                        throw new System.Exception($"NetGetDcname error:{result}, DomainName={DomainName} ");
                    }
                    result = WinAPIs.NetUserModalsGet(strDCName, 2, ref pbDomainUsersData);
                    if (result == 0)
                    {
                        // ptrDomainId points into pbDomainUsersData, so that buffer is freed only
                        // in the finally block, after CreateWellKnownSid has read it.
                        ModalsInfo = (WinAPIs.USER_MODALS_INFO_2)Marshal.PtrToStructure(pbDomainUsersData, typeof(WinAPIs.USER_MODALS_INFO_2));
                    }
                    else
                    {
                        throw new System.Exception($"NetUserModalsGet error:{result}, DCName={strDCName}");
                    }
                }
                else
                {
                    ModalsInfo = new WinAPIs.USER_MODALS_INFO_2();
                    ModalsInfo.ptrDomainId = IntPtr.Zero;
                }
                StringBuilder AccountBuffer = new StringBuilder(255);
                StringBuilder DomainBuffer = new StringBuilder(255);
                WinAPIs.SID_NAME_USE peUse = WinAPIs.SID_NAME_USE.SidTypeInvalid;


                // 512 bytes is more than any SID needs; pcbDomainSid is passed by ref and receives
                // the size actually written.
                domainSid = cSPIW.MELRADEX_MemoryAllocate(pcbDomainSid);
                if (WinAPIs.CreateWellKnownSid(SidType, ModalsInfo.ptrDomainId, domainSid, ref pcbDomainSid))
                {
                    int accountBufferSize = 255, domainBufferSize = 255;
                    // Resolution is done against the local machine (null system name) with
                    // 255-character buffers. If the lookup fails, SIDString is empty and the name
                    // fields hold whatever the buffers contain.
                    if (WinAPIs.LookupAccountSid(null, domainSid, AccountBuffer, ref accountBufferSize, DomainBuffer, ref domainBufferSize, ref peUse))
                    {
                        IntPtr stringToFree = IntPtr.Zero;

                        // ConvertSidToStringSid allocates the string, which is released with
                        // LocalFree right after it is copied.
                        WinAPIs.ConvertSidToStringSid(domainSid, ref stringToFree);
                        RetValue.SIDString = Marshal.PtrToStringUni(stringToFree).Trim();
                        WinAPIs.LocalFree(stringToFree);
                        stringToFree = IntPtr.Zero;
                    }
                    else
                    {
                        RetValue.SIDString = "";
                    }
                    RetValue.UserName = AccountBuffer.ToString();
                    RetValue.RefDomainName = DomainBuffer.ToString();
                    RetValue.PeUse = peUse;
                }
                else
                {
                    RetValue.SIDString = "";
                }
                return RetValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Both native buffers are released on every exit path, and each pointer is zeroed
                // afterwards.
                if (pbDomainUsersData != IntPtr.Zero)
                {
                    WinAPIs.NetApiBufferFree(pbDomainUsersData);
                    pbDomainUsersData = IntPtr.Zero;
                }
                if (domainSid != IntPtr.Zero)
                {
                    cSPIW.MELRADEX_MemoryFree(ref domainSid);
                    domainSid = IntPtr.Zero;
                }
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }




        public string GetAccountSIDFromDE(ref string AccountName)
        {

            DirectoryEntry d = null;
            int logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
            try
            {
                d = new DirectoryEntry($"WinNT://{AccountName}");
                var securityIdentifier = new SecurityIdentifier((byte[])d.Properties["objectSid"].Value, 0);
                return securityIdentifier.Value;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg( $"Failed to lookup account '{AccountName}'. " + ex.Message);

                return "";
            }
            catch(System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return "";
            }
            finally
            {
                if (d != null)
                    d.Dispose();
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }
        /// <summary>
        /// Returns the current user's group list encoded with TranslateTo mode 0. An empty list
        /// stays empty, and exceptions are attached and rethrown.
        /// </summary>
        public string GetEncryptedUserGroups()
        {
            int logid_ = 0;
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                string groupNames = GetUserGroups();
                if ((groupNames ?? string.Empty).Length > 0)
                    groupNames = TranslateTo(groupNames, 0);
                return groupNames;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }
        /// <summary>
        /// Returns the group list for the current Windows identity, reusing the last result when
        /// the identity name is unchanged and the stored list is non-empty. On an exception it
        /// returns the list built so far, usually empty.
        /// </summary>
        public string GetUserGroups()
        {
            int logid_ = 0;
            string retValue="";
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                WindowsIdentity winId = WindowsIdentity.GetCurrent();

                if (winId.Name == GetUserGroups_LastUser)
                {
                    if ((GetUserGroups_GroupsForCurUser ?? string.Empty).Length > 0)
                    {
                        retValue = GetUserGroups_GroupsForCurUser;
                        return retValue;
                    }
                }
                // The cache is updated only after GetUserGroupsForWindowsId returns, so an empty
                // result stays uncached and is rebuilt on the next call.
                retValue = GetUserGroupsForWindowsId(winId);
                GetUserGroups_LastUser = winId.Name;
                GetUserGroups_GroupsForCurUser = retValue;
                return retValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return retValue;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }
        /// <summary>
        /// Builds "DOMAIN/USER" followed by one entry per group, upper-cased. For example,
        /// DOM\USER1 in BUILTIN\Administrators on HOSTX becomes
        /// "DOM/USER1,HOSTX/ADMINISTRATORS,HOSTX/{S-1-5-32-544},HOSTX/{S-1-5-32-544}". The result
        /// is cached against the identity name.
        /// </summary>
        public string GetUserGroupsForWindowsId(WindowsIdentity WinId)
        {
            int logid_ = 0;
            string retValue="";
            try
            {
                logid_ = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.TraceBasic);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Retrieving groups for '{WinId.Name}'");
                if (WinId.Name == GetUserGroupsForWindowsId_LastUser)
                {
                    if ((GetUserGroupsForWindowsId_GroupsForLastUser ?? string.Empty).Length > 0)
                    {
                        retValue = GetUserGroupsForWindowsId_GroupsForLastUser;
                        return retValue;
                    }
                }
                
                // Cleared before the rebuild, so a failure partway through leaves no stale list
                // that the cache check above would accept.
                GetUserGroupsForWindowsId_GroupsForLastUser = "";
                var retGroups = new StringBuilder(512);
                // The text before the first '\\', upper-cased; a name without '\\' gives the whole
                // name.
                string DomainName = WinId.Name.Split(new char[] { '\\' })[0].ToUpperInvariant();
                retGroups.Append(WinId.Name.Replace('\\', '/'));
                ICollection<IdentityReference> UserGroups;
                try { UserGroups = WinId.Groups; }
                catch (NotImplementedException) { UserGroups = new IdentityReference[0]; } // the runtime can't list them (Mono): the user alone
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"{UserGroups.Count:n0} Groups found");

                foreach (var CurIdentityRef in UserGroups)
                {
                    try
                    {
                        // Each group is translated both to a name and to a SID. A group that
                        // cannot be translated is logged and left out, and the loop goes on.
                        string groupName = CurIdentityRef.Translate(typeof(NTAccount)).Value;
                        var groupSecurityID = (SecurityIdentifier)CurIdentityRef.Translate(typeof(SecurityIdentifier));
                        retGroups.Append(",");

                        // Both '\\' and '/' are accepted as the domain separator; the output
                        // always uses '/'.
                        int domainIndex = groupName.IndexOf("\\");
                        if (domainIndex == -1)
                            domainIndex = groupName.IndexOf("/");
                        if (domainIndex != -1)
                        {
                            retGroups.Append(groupName.Substring(0, domainIndex));
                            retGroups.Append("/");
                            retGroups.Append(groupName.Substring(domainIndex + 1));
                            // Groups whose SID is not an account SID are also emitted as
                            // DOMAIN/{SID}, and again as COMPUTER/{SID} when the user's domain
                            // differs from this computer. This matches the COMPUTER/{SID} keys
                            // UpdatePermissionForGroup builds from stored rows.
                            if (!groupSecurityID.IsAccountSid())
                            {
                                retGroups.Append(",");
                                retGroups.Append(groupName.Substring(0, domainIndex));
                                retGroups.Append("/");
                                retGroups.Append("{" + groupSecurityID.Value + "}");
                                if (MachineName.LocalMachine.ComputerNameUpper != DomainName)
                                {
                                    retGroups.Append(",");
                                    retGroups.Append(MachineName.LocalMachine.ComputerNameUpper);
                                    retGroups.Append("/");
                                    retGroups.Append("{" + groupSecurityID.Value + "}");
                                }
                            }
                        }
                        else
                        {
                            // Names without a domain part, such as Everyone, are appended
                            // unchanged; a non-account SID is only logged.
                            retGroups.Append(groupName);
                            if (!groupSecurityID.IsAccountSid())
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"Well Known GroupName={groupName} is groupSecurityID={groupSecurityID.Value}");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        SPIBaseSource.cSPI.SPI_ErrAttach(0, $"Unable to translate GroupIdentity from {CurIdentityRef.Value}.", false, -1, false, LandaRia.SPIBase.EventSeverity.NotSet, LandaRia.SPIBase.EventCategory.NotSet, ex);
                    }
                }
                // Upper-casing the whole list and rewriting BUILTIN/ to the computer name lets
                // built-in groups match rows stored as COMPUTER/NAME, the form
                // CreateDefaultSecurity uses for Administrators.
                retValue = retGroups.ToString().ToUpperInvariant();
                retValue = retValue.Replace("BUILTIN/", MachineName.LocalMachine.ComputerNameUpper + "/");
                
                GetUserGroupsForWindowsId_LastUser = WinId.Name;
                GetUserGroupsForWindowsId_GroupsForLastUser = retValue;

                // The full list is logged only when bit value 1024 is set in DetailLevel.
                if ( (SPIBaseSource.cSPI.cSPILog.DetailLevel & 1024) != 0)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("UserId and Groups=" + retValue);
                return retValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return retValue;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(logid_);
            }
        }

        /// <summary>
        /// Turns a stored group name into a display name. A value of the form "&lt;&lt;DOMAIN{{SID"
        /// is resolved through LookupAccountSid, so "&lt;&lt;HOST{{S-1-5-32-544" yields
        /// "HOST\\Administrators". Any other value, or a failed lookup, just has '/' replaced by
        /// '\\'. The native SID is freed with LocalFree in the finally block.
        /// </summary>
        public static string GroupNameDisplayFromSID(string GroupName)
        {
            string retValue = null;
            IntPtr pSID = IntPtr.Zero;
            try
            {
                if (GroupName.StartsWith("<<"))
                {
                    string Domain = "";
                    // The SID is everything after "{{". The domain is the text between "<<" and
                    // "{{", present only when "{{" starts after position 2.
                    int iStart = GroupName.IndexOf("{{");
                    string sSID = GroupName.Substring(iStart + 2);
                    if (iStart > 2)
                        Domain = GroupName.Substring(2, iStart - 2);
                    if (!WinAPIs.ConvertStringSidToSid(sSID, ref pSID))
                        retValue = GroupName.Replace("/", "\\");
                    StringBuilder UserBuffer = new StringBuilder(256);
                    StringBuilder DomainBuffer = new StringBuilder(256);
                    WinAPIs.SID_NAME_USE peUse = 0;
                    int UserLength = 255;
                    int DomainLength = 255;
                    
                    // A domain taken from the input string wins over the one returned by the
                    // lookup; with neither, only the account name is shown.
                    if (WinAPIs.LookupAccountSid(null, pSID, UserBuffer, ref UserLength, DomainBuffer, ref DomainLength, ref peUse))
                    {
                        if ((Domain??string.Empty).Length>0)
                            retValue = Domain + "\\" + UserBuffer.ToString();
                        else if (DomainBuffer.Length > 0)
                            retValue = DomainBuffer.ToString() + "\\" + UserBuffer.ToString();
                        else
                            retValue = UserBuffer.ToString();
                    }
                    else
                        retValue = GroupName.Replace("/", "\\");
                }
                else
                    retValue = GroupName.Replace("/", "\\");

                return retValue;
            }
            catch (System.Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // Any exception falls back to the slash-converted input, so callers always get a
                // displayable string.
                retValue = GroupName.Replace("/", "\\");
                return retValue;
            }
            finally
            {
                if (pSID != IntPtr.Zero)
                {
                    WinAPIs.LocalFree(pSID);
                    pSID = IntPtr.Zero;
                }
            }

        }
        #endregion

    }
}
