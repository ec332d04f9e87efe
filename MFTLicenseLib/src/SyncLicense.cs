/*
 * Keeps the product's license data in step with the server records in the MFT database. The
 * license data is stored as XML in database control values and mirrored to files. GetLicensesAsync
 * is the entry point: under LockLicenses it calls PrepareGetLicensesAsync, which loads or imports
 * the permanent and temporary license strings into the lazily built cSPILicense and may then call
 * MarkServerRecordsAsync. That scan probes servers through UseServer, classifies each record and
 * tallies usage per product with CountUsage. SaveLicenseChangesAsync writes changed activations
 * back to storage, and MachineList turns the tallies into user messages. The database hub, service
 * set and theme live in static fields set by the constructor, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MFTDbHubLib;
using SPICryptoLib;
using WelreRix;
using NorriVik;
using LandaRia;
using JalmeDor;
using SPIComServiceSetLib;
using SPIStdEnumLib;
using SPIWPFLib;
using VelvaTec;
using static NorriVik.MELRADEXLicense;
using SV_101_TYPES = SPIStdEnumLib.WinAPIs.SV_101_TYPES;
using ProductFlags = SPIStdEnumLib.MFTEnums.ProductFlags;
using AgentConfig_Flags = SPIStdEnumLib.MFTEnums.AgentConfig_Flags;

namespace MFTLicenseLib
{
    /// <summary>
    /// Owns the license object it creates and releases it in Dispose; the static fields set by the
    /// constructor are left in place there.
    /// </summary>
    public class SyncLicense : IDisposable
    {

        /// <summary>
        /// Bit values tested against Server.SV_Flags, which CopySvrInfoToRecord fills from the
        /// probed ServerInfo flags. A machine of known type with IsServer clear is classified by
        /// MarkServerRecordsAsync as a workstation.
        /// </summary>
        public enum Server_SV_Flags
        {
            None = 0x0,
            IsServer = 0x1
        }

        public delegate void GettingServerInfoEventHandler(string ServerName);

        /// <summary>
        /// Raised through ServerSet_GettingServerInfo with the name of the machine being queried,
        /// when any handler is attached.
        /// </summary>
        public event GettingServerInfoEventHandler GettingServerInfo;

        /// <summary>
        /// Built on first read from the shared SPI instance and primed with the MFTDesktop summary.
        /// Dispose releases it and sets the field back to null, so a later read builds a new
        /// object.
        /// </summary>
        public MELRADEXLicense cSPILicense
        {
            get
            {
                if (m_cSPILicense == null)
                {
                    m_cSPILicense = new MELRADEXLicense(SPIBaseSource.cSPI);
                    m_cSPILicense.LicenseSummary(SPIBase.ProductIds.MFTDesktop);
                }
                return m_cSPILicense;
            }
        }

        /// <summary>
        /// Held by GetLicensesAsync for the whole preparation step, database scan included, which
        /// serializes callers that go through that method.
        /// </summary>
        public MELRADEXMutexTraced LockLicenses = new MELRADEXMutexTraced("LockLicenses");

        public SyncLicense(SPIBase clsSPI, MFTDbHub clsMftDB, ComServiceSet clsServiceSet, WPFTheme ThemesClass)
        {
            int RoutineIdx = 0;

            try
            {
                // The static SPI reference is set first because every later call here, SPIEnter
                // included, reads it.
                SPIBaseSource.cSPI = clsSPI;
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New");
                SPIBaseSource.cSPI.TraceDLLVersion();
                m_cCrypto = new SPICrypto(SPIBaseSource.cSPI);

                SPIBaseSource.SPI_MsgToken(15880182732301482560UL, true);

                // These go into static fields, so a second SyncLicense replaces them for every
                // instance.
                g_cMftDb = clsMftDB;
                ServiceSet = clsServiceSet;
                g_WPFThemes = ThemesClass;
                // A null theme is accepted only when the SPI instance reports no user interface.
                // In that case a theme bound to the current WPF application is created; otherwise
                // the constructor throws.
                if (g_WPFThemes == null)
                {
                    if (SPIBaseSource.cSPI.NoUserInterface)
                        g_WPFThemes = new WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current, "");
                    else
                        throw new ApplicationException("A SPIWPFLib.WPFTheme reference is required by SyncLicense when there is a user interface. ");
                }

                SPIBaseSource.SPI_MsgToken(15880182732301482560UL, true);

                {
                    // Reading cSPILicense here forces the license object to be created and
                    // summarized during construction rather than on first use.
                    var withBlock = cSPILicense;
                }
            }

            catch (Exception ex)
            {
                // Errors are attached to the SPI trace and rethrown, so a failed construction
                // reaches the caller.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }

            finally
            {
                // SPIExit pairs with SPIEnter; RoutineIdx stays 0 if SPIEnter was never reached.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Value 2 in Server.Flags marks a machine classified as a workstation; UseServer and
        /// MarkServerRecordsAsync set and clear it.
        /// </summary>
        private const int ServerFlag_Workstation = 2;
        /// <summary>
        /// Set by UseServer when a probe changed the record. MarkServerRecordsAsync treats it as a
        /// reason to rescan and clears it once the record has been counted.
        /// </summary>
        private const int ServerFlag_NeedLicenseUpdate = 4;
        /// <summary>
        /// Bit 23 of Server.Flags, set by CountUsage when activation is required and has lapsed.
        /// MarkServerRecordsAsync reads which servers carry it before its reset pass clears it on
        /// machines of unknown type.
        /// </summary>
        private const int ServerFlag_NeedServerLicense = 8388608;

        private MELRADEXLicense m_cSPILicense;
        private SPICrypto m_cCrypto;
        private static string ModuleName = "SyncLicense";
        /// <summary>
        /// Makes VerifyLicenseAsync add the no-license text to its message only the first time it
        /// finds no summaries during this instance's life.
        /// </summary>
        private bool m_DisplayedNoLicenseMsg;

        /// <summary>
        /// Static so the static DisplayHelpTopic and the other members reach the same hub, service
        /// set and theme.
        /// </summary>
        internal static MFTDbHub g_cMftDb;
        internal static ComServiceSet ServiceSet;
        internal static WPFTheme g_WPFThemes;

        /// <summary>
        /// Opens the compiled help file at a topic id, defaulting to "1". A culture-specific file
        /// is tried first: with a French UI culture the path is AppPath + fr\MFT.fr.chm, and
        /// AppPath + MFT.chm is used when that file is missing. Failures go to the theme's
        /// DebugNotify, not to the caller.
        /// </summary>
        internal static void DisplayHelpTopic(string HelpTopicId = "")
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic", SPIBase.EnterExitTraceLevels.MessageScope);

                if (string.IsNullOrEmpty(HelpTopicId))
                    HelpTopicId = "1";

                string CultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                string HelpPath = SPIBaseSource.AppPath + CultureName + "\\MFT." + CultureName + ".chm";
                if (!(File.Exists(HelpPath)))
                    HelpPath = SPIBaseSource.AppPath + "MFT.chm";

                // The process working directory moves to the help file's folder before ShowHelp,
                // and the change stays after the call returns.
                Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpPath, false);
                // A new Form that is never shown is passed as the owner window for the help
                // viewer.
                System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Form(), HelpPath, System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
            }

            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns message text instead of throwing: any exception caught here is traced and its
        /// text appended to the messages. A non-empty LicenseString is imported in place of the
        /// stored permanent license. Changes are saved when a license was imported, a dialog is
        /// wanted or servers were named for validation. The dialog is skipped when there is no user
        /// interface or one is already showing.
        /// </summary>
        public async Task<string> GetLicensesAsync(bool ForceScan = false, bool DisplayLicenses = false, List<int> ServerIdsToValidate = null, Window ParentForm = null, string LicenseString = "", MftEntities EntitiesContext = null)
        {
            string LocalLogTaskId;
            int RoutineIdx = 0;
            PrepareGetLicenseResponse Result = new PrepareGetLicenseResponse();

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetLicensesAsync");

                // Only whether a license string was passed is logged, never its contents.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ForceScan={0}, DisplayLicenses={1}, ServerIdsToValidate.Count={2:n0}, LicenseString={3}", ForceScan, DisplayLicenses, ((ServerIdsToValidate == null) ? 0 : ServerIdsToValidate.Count), ((string.IsNullOrEmpty(LicenseString)) ? "(none)" : "(present)")));

                // The whole preparation, including any database scan, runs while LockLicenses is
                // held.
                using (new SPIMutexWait(LockLicenses))
                {
                    // Without a synchronization context, as on a service or worker thread, the
                    // preparation goes through ExecuteAsyncFunction. The caller's LogTaskId is
                    // copied into the delegate so log lines from that run carry the same task id.
                    // With a context the preparation is simply awaited.
                    if (SynchronizationContext.Current == null)
                    {
                        LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                        Result = SPIBaseSource.cSPI.ExecuteAsyncFunction(() =>
                            {
                                SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                                return PrepareGetLicensesAsync(DisplayLicenses, ForceScan, LicenseString, ServerIdsToValidate, EntitiesContext);
                            });
                    }
                    else
                    {
                        Result = await PrepareGetLicensesAsync(DisplayLicenses, ForceScan, LicenseString, ServerIdsToValidate, EntitiesContext);
                    }
                }

                // AbortProcessing means no license string was found; nothing is saved and the
                // reason text is returned.
                if (Result.AbortProcessing)
                    return Result.LicMsgs;
                // SaveLicenseChangesAsync(true, false) forces a write, so the imported or
                // revalidated state reaches the PermLicense and TempLicense values and both files.
                if (Result.LicenseImported || Result.NeedDialog || (ServerIdsToValidate != null && ServerIdsToValidate.Count > 0))
                {
                    await SaveLicenseChangesAsync(true, false);
                }

                // GetLicenses_Displaying stops a nested call made while the dialog is open from
                // opening a second dialog.
                if (SPIBaseSource.cSPI.NoUserInterface || GetLicenses_Displaying)
                    return Result.LicMsgs;

                if (Result.NeedDialog)
                {
                    LicenseForm ccForm = new LicenseForm();
                    try
                    {
                        GetLicenses_Displaying = true;
                        await ccForm.DisplayLicensesAsync(this, Result.LicMsgs, ParentForm);
                        // The messages were handed to the form, so the caller gets an empty string
                        // once the dialog closes.
                        Result.LicMsgs = "";
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        ccForm = null;
                        // Cleared in finally so that a failed dialog does not block later ones.
                        GetLicenses_Displaying = false;
                    }
                }

                return Result.LicMsgs;
            }

            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // The exception text is appended after a line break to whatever messages were
                // gathered before the failure.
                Result.LicMsgs += "\r\n" + SPIException.SPI_ExceptionMessage(ex);
                return Result.LicMsgs;
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Chooses between importing a license and using the stored one. An import happens when no
        /// PermLicense control value exists or the caller passed a string. The string comes from
        /// the caller, then from SPILicense.lic in the shared data folder for this product version,
        /// then from the startup license in the application folder; the run aborts when none
        /// exists. The permanent string is loaded before the temporary one, then activation usage
        /// is computed and the servers may be rescanned.
        /// </summary>
        private async Task<PrepareGetLicenseResponse> PrepareGetLicensesAsync(bool DisplayLicenses, bool ForceScan, string InputLicenseString, List<int> ServerIdsToValidate, MftEntities EntitiesContext)
        {
            PrepareGetLicenseResponse Response = new PrepareGetLicenseResponse();
            Response.NeedDialog = DisplayLicenses;
            Response.ForceScan = ForceScan;
            Response.LicenseString = InputLicenseString;

            // Both stored strings are read before any import. The non-import branch uses both, and
            // the import branch reuses the stored temporary license.
            string PermLicenseString = await g_cMftDb.ControlValueGetAsync("PermLicense", "");
            string TempLicenseString = await g_cMftDb.ControlValueGetAsync("TempLicense", "");

            string LicFileName = "SPILicense.lic";
            if (string.IsNullOrEmpty(PermLicenseString) || !string.IsNullOrEmpty(Response.LicenseString))
            {
                string PrimLicPath = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;

                if (string.IsNullOrEmpty(Response.LicenseString))
                {
                    if (File.Exists(PrimLicPath + LicFileName))
                    {
                        Response.LicenseString = File.ReadAllText(PrimLicPath + LicFileName);
                        // A first read that does not begin with the XML declaration "<?" is
                        // repeated as UTF-16 little-endian. The second result is kept whether or
                        // not it passes that test.
                        if (!Response.LicenseString.StartsWith("<?"))
                            Response.LicenseString = File.ReadAllText(PrimLicPath + LicFileName, new System.Text.UnicodeEncoding());
                    }
                    // An empty or missing SPILicense.lic falls through to the startup license file
                    // in the application folder.
                    if ((Response.LicenseString ?? "").Length == 0)
                    {
                        string TempFileName = "MFT Startup License.lic";
                        if (!File.Exists(SPIBaseSource.AppPath + TempFileName))
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("No MFT license file is present. ");
                            Response.LicMsgs = "No MFT license file is present. ";
                            Response.AbortProcessing = true;
                            return Response;
                        }
                        Response.LicenseString = File.ReadAllText(SPIBaseSource.AppPath + TempFileName);
                        if (!Response.LicenseString.StartsWith("<?"))
                            Response.LicenseString = File.ReadAllText(SPIBaseSource.AppPath + TempFileName, new System.Text.UnicodeEncoding());
                    }
                }

                // The chosen string becomes the stored PermLicense before LoadLicenseString runs
                // on it.
                await g_cMftDb.ControlValueSetAsync("PermLicense", Response.LicenseString);

                // Loaded with false here, while the stored temporary string is loaded with true at
                // the end of the non-import branch.
                cSPILicense.LoadLicenseString(Response.LicenseString, false);
                // With no stored TempLicense, the hidden audit file supplies the temporary string.
                // When neither exists an empty string is passed on.
                if (string.IsNullOrEmpty(TempLicenseString) && File.Exists(AuditPath + AuditFileName))
                {
                    TempLicenseString = File.ReadAllText(AuditPath + AuditFileName);
                    if (!TempLicenseString.StartsWith("<?"))
                        TempLicenseString = File.ReadAllText(AuditPath + AuditFileName, new System.Text.UnicodeEncoding());
                }
                // The temporary license database is rebuilt from that string and serialized again,
                // so in this branch the stored TempLicense is the license object's own XML output.
                cSPILicense.CreateTempLicenseDB(TempLicenseString);
                TempLicenseString = cSPILicense.TempLicenseXML();
                await g_cMftDb.ControlValueSetAsync("TempLicense", TempLicenseString);

                if (!Directory.Exists(PrimLicPath))
                    Directory.CreateDirectory(PrimLicPath);
                // The license file is deleted and then written as UTF-8 with a byte-order mark;
                // the encoder throws on invalid characters instead of replacing them.
                if (File.Exists(PrimLicPath + LicFileName))
                    File.Delete(PrimLicPath + LicFileName);
                File.WriteAllText(PrimLicPath + LicFileName, Response.LicenseString, new System.Text.UTF8Encoding(true, true));

                // The audit file is deleted before each write and marked hidden and system
                // afterwards; File.WriteAllText cannot overwrite an existing hidden file.
                if (File.Exists(AuditPath + AuditFileName))
                    File.Delete(AuditPath + AuditFileName);
                File.WriteAllText(AuditPath + AuditFileName, TempLicenseString, new System.Text.UTF8Encoding(true, true));
                File.SetAttributes(AuditPath + AuditFileName, FileAttributes.Hidden | FileAttributes.System);

                Response.LicenseImported = true;
            }

            if (!Response.LicenseImported)
            {
                if (string.IsNullOrEmpty(PermLicenseString))
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("No MFT licenses are present. ");
                    Response.LicMsgs = "No MFT licenses are present. ";
                    Response.AbortProcessing = true;
                    return Response;
                }

                // The stored permanent string is loaded first. An empty temporary license is
                // created, serialized and stored before it is loaded, so a later run finds it.
                cSPILicense.LoadLicenseString(PermLicenseString, false);
                if (string.IsNullOrEmpty(TempLicenseString))
                {
                    cSPILicense.CreateTempLicenseDB("");
                    TempLicenseString = cSPILicense.TempLicenseXML();
                    await g_cMftDb.ControlValueSetAsync("TempLicense", TempLicenseString);
                }
                cSPILicense.LoadLicenseString(TempLicenseString, true);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("--> LicensedOrgId={0}, LicensedOrgName={1}", cSPILicense.LicensedOrgId, cSPILicense.LicensedOrgName));
            }

            List<SPIBase.ProductIds> LicPrimProductIds = cSPILicense.ProductsAllowingActivation;
            if (LicPrimProductIds.Contains(SPIBase.ProductIds.MFTDesktopApps) || LicPrimProductIds.Contains(SPIBase.ProductIds.MFTDesktop))
            {
                MELRADEX_LicenseSummary ClientSummary = cSPILicense.LicenseSummary(SPIBase.ProductIds.MftDesktopAppsMFT);
                ClientSummary.Servers = ClientSummary.Servers;
                MELRADEX_LicenseSummary DesktopSummary = cSPILicense.LicenseSummary(SPIBase.ProductIds.MFTDesktop);
                DesktopSummary.Servers = DesktopSummary.Servers;
                MELRADEX_LicenseSummary ServersOnlySummary = cSPILicense.LicenseSummary(SPIBase.ProductIds.MFTServerOnlyLic);
                ServersOnlySummary.Servers = ServersOnlySummary.Servers;
            }

            foreach (SPIBase.ProductIds ProductId in cSPILicense.LicenseSummaries.Keys)
            {
                if (!UsesServersTable(ProductId))
                    cSPILicense.ComputeUsageFromActivations(ProductId);
            }

            // A scan is forced when the caller asked for one, or when a dialog is pending or
            // already open in a program with a user interface. Example: NeedDialog true and
            // NoUserInterface false make ForceScan true.
            Response.ForceScan = (Response.ForceScan || ((Response.NeedDialog || GetLicenses_Displaying) && !SPIBaseSource.cSPI.NoUserInterface));
            // Naming servers to validate also calls MarkServerRecordsAsync, though without forcing
            // it; the scan's messages replace LicMsgs.
            if (Response.ForceScan || (ServerIdsToValidate != null && ServerIdsToValidate.Count > 0))
                Response.LicMsgs = await MarkServerRecordsAsync(ServerIdsToValidate, Response.ForceScan, EntitiesContext);

            return Response;
        }

        /// <summary>
        /// Carries the outcome of PrepareGetLicensesAsync back to GetLicensesAsync. NeedDialog
        /// starts as the DisplayLicenses argument, and LicMsgs stays null unless a message is set.
        /// </summary>
        private class PrepareGetLicenseResponse
        {
            public bool NeedDialog { get; set; }
            public bool ForceScan { get; set; }
            public bool AbortProcessing { get; set; }
            public bool LicenseImported { get; set; }
            public string LicMsgs { get; set; }
            public string LicenseString { get; set; }
        }

        /// <summary>
        /// Result of SaveLicenseChangesAsync; Success stays false and both counts stay zero on
        /// early returns and on errors.
        /// </summary>
        public class SaveLicenseChangeResponse
        {
            public bool Success { get; set; }
            public int NumActivated { get; set; }
            public int NumNeedActivation { get; set; }
        }

        /// <summary>
        /// Stamped on the first revalidation made by UseServer without a user interface; further
        /// revalidations of that kind are allowed only within ten seconds of it.
        /// </summary>
        private DateTime UseServer_TimeFirstValidate = SPIBase.DBDateZero;

        /// <summary>
        /// Recomputes which product each server record uses and is licensed for, and rebuilds the
        /// usage totals in every license summary. Unless forced, it first checks whether anything
        /// changed since the LastMSR control value. It returns the MachineList text, or the text
        /// gathered so far when an exception is reported through DebugNotify. A caller's context
        /// receives the saved changes and is left open.
        /// </summary>
        private async Task<string> MarkServerRecordsAsync(List<int> ServerIdsToValidate = null, bool ForceScan = false, MftEntities EntitiesContext = null)
        {
            string InvalidMsg = "";
            int RoutineIdx = 0;
            List<int> ServerIdsUsed;
            MFTEntitiesWrapper TempEntitiesWrapper = null;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".MarkServerRecordsAsync");

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ForceScan={0}, ServerIdsToValidate={1:n0}", ForceScan, ((ServerIdsToValidate == null) ? 0 : ServerIdsToValidate.Count)));

                if (EntitiesContext == null)
                {
                    // A read-committed context is created only when the caller passed none;
                    // finally disposes it.
                    TempEntitiesWrapper = g_cMftDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false);
                    EntitiesContext = TempEntitiesWrapper.MFTEntities;
                }

                if (!ForceScan)
                {
                    DateTime LastCheckedDate = SPIBase.DBDateZero;
                    // LastMSR holds the UTC time of the last completed scan; the DBDateZero
                    // default stands for no recorded scan.
                    LastCheckedDate = await g_cMftDb.ControlValueGetAsync("LastMSR", LastCheckedDate);

                    DateTime RootsMaxAlterDate = await EntityHelper.ExecuteLinqQueryAsync(() =>
                    (from r in EntitiesContext.RootPaths where r.RootPathId != Guid.Empty orderby r.AlterDate descending select r.AlterDate).FirstOrDefaultAsync(), "RootsMaxAlterDate");
                    // A root path altered after the last scan, or no dated root path at all,
                    // forces a scan. Example: a last scan at 10:00 and a root path altered at
                    // 10:05 give 10:05 > 10:00, so ForceScan becomes true.
                    if (RootsMaxAlterDate <= SPIBase.DBDateZero || RootsMaxAlterDate > LastCheckedDate)
                        ForceScan = true;
                    // The loop goes on after ForceScan is set, so the Security and Security2
                    // fields of every server are checked and repaired in this pass.
                    if (!ForceScan)
                    {
                        foreach (Server SrvRec in await EntityHelper.ExecuteLinqQueryAsync(async () => await (from s in EntitiesContext.Servers where s.ServerId != 0 select s).ToListAsync(), "CurServers"))
                        {
                            if (SrvRec.AlterDate > LastCheckedDate || (SrvRec.Flags & ServerFlag_NeedLicenseUpdate) != 0)
                                ForceScan = true;
                            // Security must translate back, with argument 3, to the upper-case
                            // server name. A mismatch is rewritten and saved at once.
                            if (SPICrypto.Symmetric.TranslateFrom(SrvRec.Security, 3) != SrvRec.ServerName.ToUpperInvariant())
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Correcting Security field for {0}", SrvRec.ServerName));
                                ForceScan = true;
                                SrvRec.Security = SPICrypto.Symmetric.TranslateTo(SrvRec.ServerName.ToUpperInvariant(), 3);
                                g_cMftDb.SaveChanges(EntitiesContext);
                            }
                            // A stored Security2 that differs from the value
                            // Servers_Security2_Calc computes for the record is replaced and
                            // saved.
                            int CalcSecurity2 = Servers_Security2_Calc(SrvRec);
                            if (CalcSecurity2 != SrvRec.Security2)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Correcting Security2 field for {0}", SrvRec.ServerName));
                                ForceScan = true;
                                SrvRec.Security2 = CalcSecurity2;
                                g_cMftDb.SaveChanges(EntitiesContext);
                            }
                        }
                    }
                }
                // Nothing changed since the last scan, so the records and totals are left as they
                // are and an empty message is returned.
                if (!ForceScan)
                    return InvalidMsg;

                // ServerUses is the working set for the rest of the method: every record with a
                // nonzero id plus hub records not already in it.
                List<Server> ServerUses = await EntityHelper.ExecuteLinqQueryAsync(async () => await (from s in EntitiesContext.Servers where s.ServerId != 0 select s).ToListAsync(), "ServerUses");
                foreach (Server HubItem in await EntityHelper.ExecuteLinqQueryAsync(async () => await (from s in EntitiesContext.Servers where s.HubId != 0 select s).ToListAsync(), "Hubs"))
                {
                    // Select(true) with FirstOrDefault yields false when no entry has the hub's
                    // id, so each hub is added at most once.
                    if (ServerUses.Where(u => u.ServerId == HubItem.ServerId).Select(u => true).FirstOrDefault() == false)
                        ServerUses.Add(HubItem);
                }
                ServerIdsUsed = ServerUses.Select(s => s.ServerId).ToList();

                // Records outside the working set lose all licensed use and keep only their Hub
                // product bit.
                List<Server> ServersNotReferenced = await EntityHelper.ExecuteLinqQueryAsync(() => (from s in EntitiesContext.Servers where !ServerIdsUsed.Contains(s.ServerId) && s.ServerId != 0 select s).ToListAsync(), "ServersNotReferenced");
                if (ServersNotReferenced.Count > 0)
                {
                    foreach (Server Entity in ServersNotReferenced)
                    {
                        Entity.LicensedUse = 0;
                        Entity.ProductUse = Entity.ProductUse & (int)ProductFlags.Hub;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0} is not referenced by a Root Path.", Entity.ServerName));
                    }

                    g_cMftDb.SaveChanges(EntitiesContext);
                }

                // Read before the reset pass below, which clears this bit on machines of unknown
                // type, so the third pass still sees the earlier state.
                List<int> ServerIdsNeedingServerLicense = await EntityHelper.ExecuteLinqQueryAsync(async () => await (from s in EntitiesContext.Servers where (s.Flags & ServerFlag_NeedServerLicense) != 0 select s.ServerId).ToListAsync(), "ServerIdsNeedingServerLicense");

                // First pass: reset each record's licensed use, keep only the Hub product bit,
                // clear the workstation flag, then classify the record by machine type.
                foreach (Server ServerItem in ServerUses)
                {
                    if (ServerItem.ServerId != 0)
                    {
                        ServerItem.LicensedUse = 0;
                        ServerItem.ProductUse = ServerItem.ProductUse & (int)ProductFlags.Hub;
                        ServerItem.Flags = ServerItem.Flags & ~ServerFlag_Workstation;

                        // A machine of unknown type is probed again through UseServer. A non-hub
                        // one is probed only when the caller named it in ServerIdsToValidate;
                        // otherwise it is skipped and gets no product bit.
                        if (ServerItem.SV_Type == (int)SV_101_TYPES.SV_TYPE_UNKNOWN)
                        {
                            ServerItem.Flags = ServerItem.Flags & ~(ServerFlag_NeedServerLicense | ServerFlag_Workstation);
                            if (ServerItem.HubId == 0)
                            {
                                if (ServerIdsToValidate == null || !(ServerIdsToValidate.Contains(ServerItem.ServerId)))
                                {
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Skipping '{0}' because the machine type is unknown. ", ServerItem.ServerName));
                                    continue;
                                }
                            }

                            ComServiceItem ServiceItem = null;
                            Server AgentServer = ServerItem;
                            // Volumes on this server are joined to the servers acting as their
                            // agents. When none of those agents is the server itself, the most
                            // recently altered agent is used for the probe, and its registration
                            // values are passed on.
                            List<Server> VolUsage = await EntityHelper.ExecuteLinqQueryAsync(async () => await (from v in EntitiesContext.Volumes.AsNoTracking() join s in EntitiesContext.Servers on v.AgentId equals s.ServerId where v.ServerId==ServerItem.ServerId select s).ToListAsync(), "VolUsage");
                            if (VolUsage.Count > 0)
                            {
                                if (VolUsage.Where(s => s.ServerId == ServerItem.ServerId).Select(s => true).FirstOrDefault() == false)
                                {
                                    AgentServer = VolUsage.OrderByDescending(s => s.AlterDate).FirstOrDefault();
                                }
                            }
                            // Only ordinary machines (StorageType 0) get a service item for the
                            // agent; storage records reach UseServer with none.
                            if (ServerItem.StorageType == 0)
                                ServiceItem = ServiceSet.FindOrCreateServiceItem(AgentServer.ServerName, "", AgentConfig_Flags.Workstation);
                            bool NeedLicenseUpdate = false;
                            // UseServer may fill in SV_Type and SV_Flags here, so the
                            // classification below sees the probed type.
                            UseServer(ServiceItem, AgentServer.AgentReg1, AgentServer.AgentReg2, ServerItem, ref NeedLicenseUpdate, Guid.Empty, "");

                            ServiceItem = null;
                        }

                        // Hubs count as FileClient, and machines of known type without the
                        // IsServer bit become MFTClient workstations. The rest count as
                        // FileClient, including types that are still unknown.
                        if (ServerItem.HubId != 0)
                        {
                            ServerItem.ProductUse = ServerItem.ProductUse | (int)ProductFlags.FileClient;
                        }

                        else if (ServerItem.SV_Type != (int)SV_101_TYPES.SV_TYPE_UNKNOWN && (ServerItem.SV_Flags & (int)Server_SV_Flags.IsServer) == 0)
                        {
                            ServerItem.Flags = ServerItem.Flags | ServerFlag_Workstation;
                            ServerItem.ProductUse = ServerItem.ProductUse | (int)ProductFlags.MFTClient;
                        }

                        else
                        {
                            ServerItem.ProductUse = ServerItem.ProductUse | (int)ProductFlags.FileClient;
                        }
                    }
                }
                bool NeedSave = false;
                // Temporary activations whose computer name matches no record in the working set
                // get zero counts, and their summary is marked for saving.
                foreach (KeyValuePair<SPIBase.ProductIds, MELRADEX_LicenseSummary> Pair in cSPILicense.LicenseSummaries)
                {
                    MELRADEX_LicenseSummary LicSummary = Pair.Value;
                    if (UsesServersTable(Pair.Key) && LicSummary.ActiveMachines != null)
                    {
                        foreach (MELRADEX_ActiveMachine ActiveMachine in LicSummary.ActiveMachines.Values)
                        {
                            if (ActiveMachine.FromTempLicense == true)
                            {
                                // The name match ignores case; FirstOrDefault yields id 0 when no
                                // record matches.
                                if ((from u in ServerUses where u.ServerName.ToUpperInvariant() == ActiveMachine.ComputerName.ToUpperInvariant() select u.ServerId).FirstOrDefault() == 0)
                                {
                                    ActiveMachine.ServerCount = 0;
                                    ActiveMachine.WorkstationCount = 0;
                                    LicSummary.UpdatePending = true;
                                    NeedSave = true;
                                }
                            }
                        }
                    }
                }

                if (NeedSave)
                {
                    // Saved before the totals are rebuilt, so the stored temporary license no
                    // longer counts those machines.
                    await SaveLicenseChangesAsync(true, false);
                }

                // Second pass: the used totals are rebuilt from activations that have a real id
                // and a nonzero server or workstation count.
                foreach (KeyValuePair<SPIBase.ProductIds, MELRADEX_LicenseSummary> Pair in cSPILicense.LicenseSummaries)
                {
                    MELRADEX_LicenseSummary LicSummary = Pair.Value;
                    LicSummary.UsedServers = 0;
                    LicSummary.UsedWrksta = 0;
                    LicSummary.UsedUndetermined = 0;
                    if (LicSummary.ActiveMachines != null)
                    {
                        foreach (MELRADEX_ActiveMachine ActivationValue in LicSummary.ActiveMachines.Values)
                        {
                            if (ActivationValue.ActivationId != Guid.Empty && (ActivationValue.ServerCount != 0 || ActivationValue.WorkstationCount != 0))
                            {
                                Server UsageRec = (from u in ServerUses where u.ServerName.ToUpperInvariant() == ActivationValue.ComputerName.ToUpperInvariant() select u).FirstOrDefault();
                                // A primary activation that is not licensed is treated as
                                // deactivated and left out of the totals.
                                if (ActivationValue.FromPrimaryLicense && !ActivationValue.IsLicensed)
                                {
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Excluding deactivated machine={0} for {1}", ActivationValue.ComputerName, Pair.Key.ToString()));
                                }

                                else if (UsageRec != null)
                                {
                                    // Only activations whose computer name matches a record in the
                                    // working set are added.
                                    LicSummary.UsedServers += ActivationValue.ServerCount;
                                    LicSummary.UsedWrksta += ActivationValue.WorkstationCount;

                                    // Example: Servers 5 and TempServers 2 give a limit of 3. With
                                    // UsedServers at 3 the summary's expiration is cleared; at 4
                                    // it is kept.
                                    if (LicSummary.UsedServers <= (LicSummary.Servers - LicSummary.TempServers))
                                        LicSummary.Expiration = SPIBase.DBDateZero;
                                    // An activation past its expiration, on a product with
                                    // temporary activation days, falls into this empty branch. It
                                    // stays in the totals but sets no licensed bits.
                                    if (ActivationValue.Expiration > SPIBase.DBDateZero && Pair.Value.TempActivationDays > 0 && DateTime.UtcNow >= ActivationValue.Expiration)
                                    {
                                    }

                                    else if (ActivationValue.FromPrimaryLicense)
                                    {
                                        switch (Pair.Key)
                                        {
                                            case SPIBase.ProductIds.MftDesktopAppsMFT:
                                                UsageRec.LicensedUse = UsageRec.LicensedUse | (int)ProductFlags.MFTClient;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.FileClient;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.MFTServer;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.FileClient;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.MFTServer;
                                                UsageRec.SV_Flags = UsageRec.SV_Flags & ~(int)Server_SV_Flags.IsServer;
                                                break;
                                            case SPIBase.ProductIds.MFTDesktop:
                                            case SPIBase.ProductIds.MFTDesktopApps:
                                                UsageRec.LicensedUse = UsageRec.LicensedUse | (int)ProductFlags.FileClient;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.MFTServer;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.MFTClient;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.MFTServer;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.MFTClient;
                                                break;
                                            case SPIBase.ProductIds.MFTServerOnlyLic:
                                                UsageRec.LicensedUse = UsageRec.LicensedUse | (int)ProductFlags.MFTServer;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.FileClient;
                                                UsageRec.LicensedUse = UsageRec.LicensedUse & ~(int)ProductFlags.MFTClient;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.FileClient;
                                                UsageRec.ProductUse = UsageRec.ProductUse & ~(int)ProductFlags.MFTClient;
                                                break;
                                        }
                                        UsageRec.ProductUse = UsageRec.ProductUse | UsageRec.LicensedUse;
                                    }
                                }
                            }
                        }
                    }
                }

                // Third pass: each record with a known type, a provider or a hub id is counted
                // against one product through CountUsage. The product is chosen in the order
                // FileClient, MFTServer, MFTClient.
                foreach (Server ServerItem in ServerUses)
                {
                    if (ServerItem.ServerId != 0)
                    {
                        if (ServerItem.SV_Type == (int)SV_101_TYPES.SV_TYPE_UNKNOWN || ServerItem.HubId != 0)
                            ServerItem.Flags = ServerItem.Flags & ~ServerFlag_Workstation;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Processing: " + ServerItem.ToString());
                        if (ServerItem.SV_Type != (int)SV_101_TYPES.SV_TYPE_UNKNOWN || !string.IsNullOrEmpty(ServerItem.Provider) || ServerItem.HubId != 0)
                        {
                            // A FileClient record that was not flagged as needing a server license
                            // is looked at again when the MFTServerOnlyLic summary still has
                            // unused servers.
                            if ((ServerItem.ProductUse & (int)ProductFlags.FileClient) != 0 && !ServerIdsNeedingServerLicense.Contains(ServerItem.ServerId))
                            {
                                MELRADEX_LicenseSummary ServerSummary = cSPILicense.LicenseSummary(SPIBase.ProductIds.MFTServerOnlyLic);
                                if ((ServerSummary.Servers - ServerSummary.UsedServers) > 0)
                                {
                                    ServerItem.ProductUse = ServerItem.ProductUse & (int)ProductFlags.FileClient;
                                    ServerItem.ProductUse = ServerItem.ProductUse | (int)ProductFlags.MFTServer;
                                }
                            }

                            if ((ServerItem.ProductUse & (int)ProductFlags.FileClient) != 0)
                                CountUsage(ServerItem, SPIBase.ProductIds.MFTDesktop, ProductFlags.FileClient);

                            else if ((ServerItem.ProductUse & (int)ProductFlags.MFTServer) != 0)
                                CountUsage(ServerItem, SPIBase.ProductIds.MFTServerOnlyLic, ProductFlags.MFTServer);

                            else if ((ServerItem.ProductUse & (int)ProductFlags.MFTClient) != 0)
                                CountUsage(ServerItem, SPIBase.ProductIds.MftDesktopAppsMFT, ProductFlags.MFTClient);

                            // NeedLicenseUpdate is cleared once the record has been counted, so
                            // the next unforced run does not rescan because of it.
                            if ((ServerItem.Flags & ServerFlag_NeedLicenseUpdate) != 0)
                                ServerItem.Flags = ServerItem.Flags & ~ServerFlag_NeedLicenseUpdate;

                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                StringBuilder Message = new StringBuilder(1024);
                                Message.Append(ServerItem.ServerName);
                                if ((ServerItem.Flags & ServerFlag_Workstation) != 0)
                                    Message.Append(" is licensed as a Workstation for: ");
                                else
                                    Message.Append(" is licensed as a Server for: ");
                                if ((ServerItem.LicensedUse & (int)ProductFlags.MFTHub) != 0) Message.Append("MFTHub, ");
                                if ((ServerItem.LicensedUse & (int)ProductFlags.FileClient) != 0) Message.Append("MFTServer, ");
                                if ((ServerItem.LicensedUse & (int)ProductFlags.MFTClient) != 0) Message.Append("MFTClient, ");
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(Message.ToString().TrimEnd(", "[0]));
                            }
                        }
                    }
                }

                // Unlicensed and expiring machines across all products are reported; licensed and
                // deactivated lists are not requested here.
                string MachMsg = MachineList(SPIBase.ProductIds.Undetermined, false, true, false, true);
                if ((MachMsg ?? "").Length > 0)
                {
                    if ((InvalidMsg ?? "").Length > 0)
                        InvalidMsg = InvalidMsg + "\r\n";
                    InvalidMsg = InvalidMsg + MachMsg;
                }

                // All record changes are saved together, and LastMSR is then stamped with the
                // current UTC time for the next unforced check. When changes were saved and the
                // local service is connected, volume statistics are requested from it.
                int ChangesSaved = g_cMftDb.SaveChanges(EntitiesContext);
                await g_cMftDb.ControlValueSetAsync("LastMSR", DateTime.UtcNow);
                if (ChangesSaved != 0 && ServiceSet.LocalServiceItem.StatusConnected)
                    ServiceSet.LocalServiceItem.StatusGetServiceStatus(JalmeDor.StatusServiceStatus.Status_Flags.VolumeStats);

                return InvalidMsg;
            }

            catch (Exception ex)
            {
                // Errors are reported through the theme, and whatever text was gathered is
                // returned.
                g_WPFThemes.DebugNotify(ex);
                return InvalidMsg;
            }

            finally
            {
                if (TempEntitiesWrapper != null)
                {
                    TempEntitiesWrapper.Dispose();
                    TempEntitiesWrapper = null;
                }
                // Any message built is logged in finally, so it is logged on the error path as
                // well.
                if ((InvalidMsg ?? "").Length > 0 && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("InvalidMsg: " + InvalidMsg);
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Counts one server against a product's summary and decides whether that machine is
        /// licensed for it. The activation entry is found by computer name, or created with no
        /// activation id and a count of one. MftDesktopAppsMFT is counted as a workstation product,
        /// every other product as a server product. The method returns early, leaving the machine
        /// unlicensed, when activation is required but has lapsed.
        /// </summary>
        private void CountUsage(Server ServerEntity, SPIBase.ProductIds ProductId, ProductFlags ValidLicFlag)
        {
            MELRADEX_LicenseSummary LicenseSummary = cSPILicense.LicenseSummary(ProductId);
            bool IsServer = true;
            if (ProductId == SPIBase.ProductIds.MftDesktopAppsMFT)
                IsServer = false;
            // The dictionary created here compares keys without regard to case and starts with
            // room for 32 entries.
            if (LicenseSummary.ActiveMachines == null)
                LicenseSummary.ActiveMachines = new Dictionary<string, MELRADEX_ActiveMachine>(32, StringComparer.OrdinalIgnoreCase);
            MELRADEX_ActiveMachine ActivationValue = LicenseSummary.FindActiveMachine("", "", ServerEntity.ServerName);
            if (ActivationValue == null)
            {
                ActivationValue = new MELRADEX_ActiveMachine();
                ActivationValue.ActivationId = Guid.Empty;
                ActivationValue.ComputerName = ServerEntity.ServerName;
                ActivationValue.Flags = 0;
                ActivationValue.SID = "";
                ActivationValue.NICMAC = "";
                if (IsServer)
                    ActivationValue.ServerCount = 1;
                else
                    ActivationValue.WorkstationCount = 1;
                LicenseSummary.ActiveMachines.Add(ActivationValue.Key, ActivationValue);
                // Expiration of a new entry: with 30 temporary activation days it is today plus
                // 30. Otherwise it is the summary's expiration when that lies in the future, and
                // otherwise today plus 10 days.
                if (LicenseSummary.TempActivationDays > 0)
                    ActivationValue.Expiration = DateTime.Today.AddDays(LicenseSummary.TempActivationDays);
                else if (LicenseSummary.Expiration > DateTime.UtcNow)
                    ActivationValue.Expiration = LicenseSummary.Expiration;
                else
                    ActivationValue.Expiration = DateTime.Today.AddDays(10);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("CountUsage for {0}, ProductId={1}, ValidLicFlag={2}", ServerEntity.ServerName, ProductId, ValidLicFlag) + Environment.NewLine + string.Format("    IsServer={0}, WasDeactivated={1}, FromPrimaryLicense={2}, Expiration={3:yyyy-MM-dd}", IsServer, (ActivationValue.FromPrimaryLicense && !ActivationValue.IsLicensed), ActivationValue.FromPrimaryLicense, ActivationValue.Expiration));
            }

            // A deactivated primary activation becomes a temporary one. IsLicensed is then reset
            // for every entry and is set again only at the end.
            if (ActivationValue.FromPrimaryLicense && !ActivationValue.IsLicensed)
            {
                ActivationValue.FromPrimaryLicense = false;
                ActivationValue.FromTempLicense = true;
            }
            ActivationValue.IsLicensed = false;
            // Only entries without an activation id add to the used totals here; activated
            // machines were counted in MarkServerRecordsAsync.
            if (ActivationValue.ActivationId == Guid.Empty && ValidLicFlag != 0)
            {
                // A machine of unknown type adds to UsedUndetermined rather than UsedServers, yet
                // is still checked against the server limit.
                if (ServerEntity.SV_Type == (int)SV_101_TYPES.SV_TYPE_UNKNOWN)
                {
                    LicenseSummary.UsedUndetermined += 1;
                    if (ActivationValue.ServerCount == 0 && ActivationValue.WorkstationCount == 0)
                        ActivationValue.ServerCount = 1;
                    if (LicenseSummary.UsedServers > (LicenseSummary.Servers - LicenseSummary.TrialServers))
                        ActivationValue.Flags = ActivationValue.Flags | MELRADEXLicense.Activations_Flags.Expired;
                }

                else if (IsServer)
                {
                    LicenseSummary.UsedServers += 1;
                    if (ActivationValue.ServerCount == 0)
                        ActivationValue.ServerCount = 1;
                    // Example: with Servers 10, TrialServers 3 and TempServers 2, the eighth
                    // server counted is flagged Expired, while counts up to seven clear the
                    // summary expiration.
                    if (LicenseSummary.UsedServers > (LicenseSummary.Servers - LicenseSummary.TrialServers))
                        ActivationValue.Flags = ActivationValue.Flags | MELRADEXLicense.Activations_Flags.Expired;
                    else if (LicenseSummary.UsedServers <= (LicenseSummary.Servers - LicenseSummary.TempServers))
                        LicenseSummary.Expiration = SPIBase.DBDateZero;
                }

                else
                {
                    LicenseSummary.UsedWrksta += 1;
                    if (ActivationValue.WorkstationCount == 0)
                        ActivationValue.WorkstationCount = 1;
                    // Workstations follow the same limits using the workstation, trial workstation
                    // and temporary workstation counts.
                    if (LicenseSummary.UsedWrksta > (LicenseSummary.Workstations - LicenseSummary.TrialWrksta))
                        ActivationValue.Flags = ActivationValue.Flags | MELRADEXLicense.Activations_Flags.Expired;
                    else if (LicenseSummary.UsedWrksta <= (LicenseSummary.Workstations - LicenseSummary.TempWorkstations))
                        LicenseSummary.Expiration = SPIBase.DBDateZero;
                }
            }
            // An Expired entry no longer needs activation, so it skips the pending and lapse
            // checks below.
            bool ServerActivationRequired = LicenseSummary.ActivationRequired;
            if ((ActivationValue.Flags & MELRADEXLicense.Activations_Flags.Expired) != 0)
                ServerActivationRequired = false;
            // The & operators bind before &&, so four tests must hold: activation required, a
            // known machine type, and an entry from neither license. Such an entry becomes a
            // pending temporary activation with a new expiration, and the summary is marked for
            // saving.
            if (ServerActivationRequired & ServerEntity.SV_Type != (int)SV_101_TYPES.SV_TYPE_UNKNOWN & ActivationValue.FromPrimaryLicense == false && ActivationValue.FromTempLicense == false)
            {
                ActivationValue.Flags = ActivationValue.Flags | MELRADEXLicense.Activations_Flags.PendingActivation;
                if (LicenseSummary.TempActivationDays > 0)
                    ActivationValue.Expiration = DateTime.Today.AddDays(LicenseSummary.TempActivationDays);
                else if (LicenseSummary.Expiration > DateTime.Today)
                    ActivationValue.Expiration = LicenseSummary.Expiration;
                else
                    ActivationValue.Expiration = DateTime.Today.AddDays(10);
                ActivationValue.FromTempLicense = true;
                LicenseSummary.UpdatePending = true;
            }
            if (ServerActivationRequired)
            {
                // The lapse test is skipped only when the summary has NoGrace set and the entry is
                // not pending. It fails the machine when there are no temporary activation days
                // and the entry is not primary, or when its expiration has passed. The record then
                // gets ServerFlag_NeedServerLicense, and the method returns with IsLicensed false.
                if ((LicenseSummary.LicOptions & MELRADEXLicense.LicDate_Option.NoGrace) == 0 | (ActivationValue.Flags & MELRADEXLicense.Activations_Flags.PendingActivation) != 0)
                {
                    if ((LicenseSummary.TempActivationDays == 0 && !(ActivationValue.FromPrimaryLicense)) || (ActivationValue.Expiration != SPIBase.DBDateZero && ActivationValue.Expiration <= DateTime.Today))
                    {
                        ServerEntity.Flags = ServerEntity.Flags | ServerFlag_NeedServerLicense;
                        return;
                    }
                }
            }
            if (ValidLicFlag != 0)
            {
                // A machine whose LicensedUse already holds the flag, set earlier from a primary
                // activation, is licensed without the count check.
                if ((ServerEntity.LicensedUse & (int)ValidLicFlag) == (int)ValidLicFlag)
                {
                    ActivationValue.IsLicensed = true;
                    return;
                }
                if (IsServer)
                {
                    // A server is refused when the summary has no servers or the used total
                    // exceeds the full count, trial included. Example: Servers 10 and UsedServers
                    // 8 pass here, although 8 exceeds the non-trial limit of 7 used for the
                    // Expired flag.
                    if (LicenseSummary.Servers == 0 || LicenseSummary.UsedServers > LicenseSummary.Servers)
                    {
                        ActivationValue.IsLicensed = false;
                        ServerEntity.LicensedUse &= ~(int)ValidLicFlag;
                        return;
                    }
                    ActivationValue.IsLicensed = true;
                    ServerEntity.LicensedUse |= (int)ValidLicFlag;
                }

                else
                {
                    if (LicenseSummary.Workstations == 0 || LicenseSummary.UsedWrksta > LicenseSummary.Workstations)
                    {
                        ActivationValue.IsLicensed = false;
                        ServerEntity.LicensedUse &= ~(int)ValidLicFlag;
                        return;
                    }
                    ActivationValue.IsLicensed = true;
                    ServerEntity.LicensedUse |= (int)ValidLicFlag;
                }
            }
        }

        /// <summary>
        /// Builds the user text that lists machines per product; ProductIds.Undetermined selects
        /// every summary. Expiry warnings cover the next five days. Each product is listed in two
        /// passes, servers then non-servers, in key order, and each entry joins at most one of the
        /// licensed, unlicensed or deactivated groups. The unlicensed group is added only when the
        /// MFTDesktop summary has servers.
        /// </summary>
        internal string MachineList(SPIBase.ProductIds ProductId, bool ReturnLicensed, bool ReturnUnlicensed, bool ReturnDeactivated, bool ReturnExpiring)
        {
            StringBuilder Response = new StringBuilder(512);
            DateTime ExpWarnDate = DateTime.Today.AddDays(5);
            bool CheckServers = cSPILicense.LicenseSummary(SPIBase.ProductIds.MFTDesktop).Servers > 0;
            foreach (KeyValuePair<SPIBase.ProductIds, MELRADEX_LicenseSummary> Pair in cSPILicense.LicenseSummaries)
            {
                if (ProductId == SPIBase.ProductIds.Undetermined || Pair.Key == ProductId)
                {
                    MELRADEX_LicenseSummary LicSummary = Pair.Value;
                    if (ReturnExpiring)
                    {
                        // A product-wide warning appears when the product has any servers or
                        // workstations and its set expiration falls before the warning date.
                        if ((LicSummary.Servers + LicSummary.Workstations) > 0 && LicSummary.Expiration != SPIBase.DBDateZero && LicSummary.Expiration < ExpWarnDate)
                        {
                            if (Response.Length > 0)
                            {
                                Response.Append("\r\n");
                                Response.Append("\r\n");
                            }
                            Response.AppendFormat("You have licenses for {0} that will expire on {1:d}. ", SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key), LicSummary.Expiration.Date);
                        }
                        if (LicSummary.ActiveMachines != null)
                        {
                            StringBuilder Expiring = new StringBuilder(256);
                            foreach (KeyValuePair<string, MELRADEX_ActiveMachine> KeyPair in LicSummary.ActiveMachines)
                            {
                                MELRADEX_ActiveMachine ActivationValue = KeyPair.Value;
                                if ((ActivationValue.ServerCount + ActivationValue.WorkstationCount) > 0)
                                {
                                    if (ActivationValue.IsLicensed && ActivationValue.Expiration != SPIBase.DBDateZero && ActivationValue.Expiration < ExpWarnDate)
                                    {
                                        // Expiring licensed machines are listed when they have no
                                        // workstation count or when the product has no servers.
                                        if (ActivationValue.WorkstationCount == 0 || Pair.Value.Servers == 0)
                                        {
                                            if (Expiring.Length > 0)
                                            {
                                                Expiring.Append(", ");
                                            }
                                            Expiring.AppendFormat("{0} ({1:d})", KeyPair.Key, ActivationValue.Expiration);
                                        }
                                    }
                                }
                            }
                            if (Expiring.Length > 0)
                            {
                                Response.Append("\r\n");
                                Response.Append("\r\n");
                                // Products that allow activation get the extra activation
                                // instructions.
                                if (cSPILicense.AllProductsAllowingActivation.Contains(Pair.Key))
                                {
                                    Response.AppendFormat("You have licenses expiring or activations required soon for {0} on the following machines. ", SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key));
                                    Response.Append("To activate licenses, click on the Licenses button in the SureSync Desktop ribbon bar and click on the \"Activations…\" button. ");
                                }
                                else
                                {
                                    Response.AppendFormat("You have licenses expiring soon for {0} on the following machines: ", SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key));
                                }
                                Response.Append(Environment.NewLine);
                                Response.Append(Expiring.ToString());
                            }
                        }
                    }
                    if (Pair.Value.ActiveMachines != null)
                    {
                        if (LicSummary.ActiveMachines != null)
                        {
                            bool IsServer = true;
                            while (true)
                            {
                                StringBuilder Licensed = new StringBuilder(256);
                                StringBuilder Unlicensed = new StringBuilder(256);
                                StringBuilder Deactivated = new StringBuilder(256);
                                // The SortedDictionary copy orders machines by key using the
                                // default string comparer, not the comparer of the source
                                // dictionary.
                                foreach (KeyValuePair<string, MELRADEX_ActiveMachine> KeyPair in new SortedDictionary<string, MELRADEX_ActiveMachine>(Pair.Value.ActiveMachines))
                                {
                                    MELRADEX_ActiveMachine ActivationValue = KeyPair.Value;
                                    // & binds before ||, so the test reads (ServerCount > 0 on the
                                    // server pass) or (ServerCount <= 0 on the workstation pass).
                                    if (ActivationValue.ServerCount > 0 & IsServer || ActivationValue.ServerCount <= 0 && !IsServer)
                                    {
                                        if (ReturnLicensed && ActivationValue.IsLicensed)
                                        {
                                            if (Licensed.Length > 0)
                                            {
                                                Licensed.Append(", ");
                                            }
                                            else
                                            {
                                                Licensed.Append("\r\n");
                                                Licensed.Append("\r\n");
                                                if (IsServer)
                                                    Licensed.Append(string.Format(SPIBaseSource.SPI_Msg(4151), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                else
                                                    Licensed.Append(string.Format(SPIBaseSource.SPI_Msg(4152), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                Licensed.Append("\r\n");
                                            }

                                            Licensed.Append(ActivationValue.ComputerName);
                                            if ((ActivationValue.Flags & MELRADEXLicense.Activations_Flags.PendingActivation) != 0)
                                            {
                                                if (!(ActivationValue.FromPrimaryLicense))
                                                    Licensed.Append(SPIBaseSource.SPI_Msg(4175));
                                            }
                                        }
                                        else if (ReturnUnlicensed && !ActivationValue.IsLicensed && !ActivationValue.FromPrimaryLicense)
                                        {
                                            if (Unlicensed.Length > 0)
                                            {
                                                Unlicensed.Append(", ");
                                            }
                                            else
                                            {
                                                Unlicensed.Append("\r\n");
                                                Unlicensed.Append("\r\n");
                                                if (IsServer)
                                                {
                                                    if ((ActivationValue.Flags & MELRADEXLicense.Activations_Flags.PendingActivation) != 0)
                                                        Unlicensed.Append(string.Format(SPIBaseSource.SPI_Msg(4176), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                    else
                                                        Unlicensed.Append(string.Format(SPIBaseSource.SPI_Msg(4153), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                }
                                                else
                                                {
                                                    if ((ActivationValue.Flags & MELRADEXLicense.Activations_Flags.PendingActivation) != 0)
                                                        Unlicensed.Append(string.Format(SPIBaseSource.SPI_Msg(5352), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                    else
                                                        Unlicensed.Append(string.Format(SPIBaseSource.SPI_Msg(4154), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key)));
                                                }
                                                Unlicensed.Append("\r\n");
                                            }
                                            Unlicensed.Append(ActivationValue.ComputerName);
                                        }
                                        else if (ReturnDeactivated && !ActivationValue.IsLicensed && ActivationValue.FromPrimaryLicense)
                                        {
                                            if (Deactivated.Length > 0)
                                            {
                                                Deactivated.Append(", ");
                                            }
                                            else
                                            {
                                                Deactivated.Append("\r\n");
                                                Deactivated.Append("\r\n");
                                                if (IsServer)
                                                    Deactivated.AppendFormat(SPIBaseSource.SPI_Msg(6182), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key));
                                                else
                                                    Deactivated.AppendFormat(SPIBaseSource.SPI_Msg(6183), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Pair.Key));
                                                Deactivated.Append("\r\n");
                                            }
                                            Deactivated.Append(ActivationValue.ComputerName);
                                        }
                                    }
                                }

                                if (Licensed.Length > 0)
                                {
                                    Response.Append(Licensed.ToString());
                                }
                                // CheckServers is the MFTDesktop server test made before the loop.
                                if (Unlicensed.Length > 0 & CheckServers)
                                {
                                    Response.Append(Unlicensed.ToString());
                                }
                                if (Deactivated.Length > 0)
                                {
                                    Response.Append(Deactivated.ToString());
                                }
                                // The loop runs exactly twice: the server pass, then the
                                // workstation pass.
                                if (!(IsServer))
                                    break;
                                IsServer = false;
                            }
                        }
                    }
                }
            }
            return Response.ToString();
        }

        /// <summary>
        /// Writes the license object's state back to the control values and files when any summary
        /// has UpdatePending or ForceWrite is set. It returns early, with Success false, when
        /// PermLicense or TempLicense is empty. The PermLicense value is replaced only on
        /// ForceWrite. SPILicense.lic, TempLicense and the audit file are rewritten whenever
        /// unsaved changes remain after the license object's save, or a write is forced.
        /// </summary>
        public async Task<SaveLicenseChangeResponse> SaveLicenseChangesAsync(bool ForceWrite, bool RefreshLicenses)
        {
            SaveLicenseChangeResponse Response = new SaveLicenseChangeResponse();
            int RoutineIdx = 0;
            bool UnsavedChanges = false;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SaveLicenseChangesAsync");

                foreach (KeyValuePair<SPIBase.ProductIds, MELRADEX_LicenseSummary> Pair in cSPILicense.LicenseSummaries)
                {
                    if (Pair.Value.UpdatePending)
                    {
                        UnsavedChanges = true;
                        break;
                    }
                }

                if (!UnsavedChanges && !ForceWrite)
                    return Response;

                string PermLicenseString = await g_cMftDb.ControlValueGetAsync("PermLicense", "");
                if ((PermLicenseString ?? "").Length == 0)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("No PermLicense is present. ");
                    return Response;
                }

                string TempLicenseString = await g_cMftDb.ControlValueGetAsync("TempLicense", "");
                if ((TempLicenseString ?? "").Length == 0)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("No TempLicense is present. ");
                    return Response;
                }

                int NumActivated = 0;
                int NumNeedActivation = 0;
                // UnsavedChanges goes in as the pending state and may be changed by the call; the
                // activation counts come back through the ref arguments.
                Response.Success = cSPILicense.SaveLicenseChanges(ref UnsavedChanges, ref NumActivated, ref NumNeedActivation);
                Response.NumActivated = NumActivated;
                Response.NumNeedActivation = NumNeedActivation;

                if (UnsavedChanges | ForceWrite)
                {
                    string PrimaryLicenseString = cSPILicense.PrimaryLicenseXML();
                    if (ForceWrite)
                        await g_cMftDb.ControlValueSetAsync("PermLicense", PrimaryLicenseString);

                    string LicPath = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
                    if (!Directory.Exists(LicPath))
                        Directory.CreateDirectory(LicPath);
                    string LicFile = "SPILicense.lic";
                    if (File.Exists(LicPath + LicFile))
                        File.Delete(LicPath + LicFile);
                    File.WriteAllText(LicPath + LicFile, PrimaryLicenseString, new System.Text.UTF8Encoding(true, true));

                    TempLicenseString = cSPILicense.TempLicenseXML();
                    await g_cMftDb.ControlValueSetAsync("TempLicense", TempLicenseString);

                    if (File.Exists(AuditPath + AuditFileName))
                        File.Delete(AuditPath + AuditFileName);
                    File.WriteAllText(AuditPath + AuditFileName, TempLicenseString, new System.Text.UTF8Encoding(true, true));
                    File.SetAttributes(AuditPath + AuditFileName, FileAttributes.Hidden | FileAttributes.System);
                }
                return Response;
            }

            catch (Exception ex)
            {
                // Errors are reported through the theme, and the response built so far is
                // returned.
                g_WPFThemes.DebugNotify(ex);
                return Response;
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// A fixed hidden folder under the shared data folder, created and marked hidden and system
        /// whenever it is found missing. The trailing backslash is cut off so SetAttributes
        /// receives the folder path itself.
        /// </summary>
        private string AuditPath
        {
            get
            {
                string AppPath = null;
                {
                    AppPath = SPIBaseSource.cSPI.SharedDataFolder + "\\{FA98661C-6BD7-443e-A77A-032E2DA14306}\\";
                    if (!Directory.Exists(AppPath))
                    {
                        Directory.CreateDirectory(AppPath);
                        File.SetAttributes(AppPath.Substring(0, AppPath.Length - 1), FileAttributes.Hidden | FileAttributes.System);
                    }
                }
                return AppPath;
            }
        }

        /// <summary>
        /// Named from the numeric value of the primary product id; an id of 12 gives "12.adt".
        /// Reading it builds cSPILicense if needed.
        /// </summary>
        private string AuditFileName
        {
            get
            {
                return Convert.ToInt32(cSPILicense.PrimaryProductId).ToString() + ".adt";
            }
        }

        /// <summary>
        /// GetLicensesAsync for callers that wait: Message gets its returned message text.
        /// </summary>
        public void GetLicenses(ref string Message, bool ForceScan = false, bool DisplayLicenses = false, List<int> ServerIdsToValidate = null, Window ParentForm = null)
        {
            // Passes no LicenseString or context, so this wrapper always uses the stored licenses.
            Message = WaitOnDispatcher(GetLicensesAsync(ForceScan, DisplayLicenses, ServerIdsToValidate, ParentForm));
        }

        /// <summary>
        /// VerifyLicenseAsync for callers that wait.
        /// </summary>
        public bool VerifyLicense(bool ForceScan, List<int> ServerIdsToValidate = null, MftEntities EntitiesContext = null)
        {
            return WaitOnDispatcher(VerifyLicenseAsync(ForceScan, ServerIdsToValidate, EntitiesContext));
        }

        /// <summary>
        /// Waits for a call begun on the caller's (UI) thread while that thread's dispatcher runs,
        /// so the licence form and the alerts it shows open on it.
        /// </summary>
        private static T WaitOnDispatcher<T>(Task<T> Call)
        {
            var Frame = new DispatcherFrame();
            // The continuation runs on the thread pool because the caller's thread is inside
            // PushFrame; clearing Continue lets PushFrame return once the task finishes.
            Call.ContinueWith(t => Frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(Frame);
            // GetResult rethrows a failure of the task itself without wrapping it in an
            // AggregateException.
            return Call.GetAwaiter().GetResult();
        }

        /// <summary>
        /// SaveLicenseChangesAsync with the licenses refreshed.
        /// </summary>
        public Task<SaveLicenseChangeResponse> SaveLicenseChangesAsync(bool ForceWrite)
        {
            return SaveLicenseChangesAsync(ForceWrite, true);
        }

        /// <summary>
        /// UseServer outside a job.
        /// </summary>
        public SPIException UseServer(ComServiceItem ComService, string AgentReg1, string AgentReg2, Server ServerEntity, ref bool NeedLicenseUpdate)
        {
            return UseServer(ComService, AgentReg1, AgentReg2, ServerEntity, ref NeedLicenseUpdate, Guid.Empty, "");
        }

        #region "IDisposable"
        public void Dispose()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool FromFinalize)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Dispose FromFinalize=" + FromFinalize.ToString());
                // Only the license object is released; the static hub, service set and theme stay
                // set.
                if (m_cSPILicense != null)
                {
                    m_cSPILicense.Dispose();
                    m_cSPILicense = null;
                }
            }

            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #endregion

        /// <summary>
        /// Sorts one product's activation entries into three exclusive groups: deactivated primary
        /// entries, active primary entries (the return value) and pending temporary entries that
        /// are not expired. An entry with zero server and workstation counts lands in no group
        /// unless it is deactivated. The ref counters are reset before the try, so they read zero
        /// if the lookup throws.
        /// </summary>
        internal int NumActivated(SPIBase.ProductIds ProdId, ref int NumNeedActivation, ref int NumDeactivated)
        {
            int Response = 0;
            int RoutineIdx = 0;

            Response = 0;
            NumNeedActivation = 0;
            NumDeactivated = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".NumActivated");

                MELRADEX_LicenseSummary LicenseSummary = cSPILicense.LicenseSummary(ProdId);
                if (LicenseSummary.ActiveMachines != null)
                {
                    foreach (KeyValuePair<string, MELRADEX_ActiveMachine> ActivationValue in LicenseSummary.ActiveMachines)
                    {
                        MELRADEX_ActiveMachine Activation = ActivationValue.Value;
                        if (Activation.FromPrimaryLicense && !Activation.IsLicensed)
                        {
                            NumDeactivated += 1;
                        }
                        else if (Activation.ServerCount > 0 || Activation.WorkstationCount > 0)
                        {
                            if (Activation.FromPrimaryLicense)
                                Response += 1;
                            else if (Activation.FromTempLicense && (Activation.Flags & MELRADEXLicense.Activations_Flags.PendingActivation) != 0 && (Activation.Flags & MELRADEXLicense.Activations_Flags.Expired) == 0)
                                NumNeedActivation += 1;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            return Response;
        }

        public string LicensedCompany
        {
            get
            {
                return cSPILicense.LicensedOrgName;
            }
        }

        public string LicensedOrgId
        {
            get
            {
                return cSPILicense.LicensedOrgId.ToString();
            }
        }

        /// <summary>
        /// Reports whether licensing lets the program go on. Errors from GetLicensesAsync are
        /// ignored, and only the presence of any license summary counts. Without summaries the
        /// result is true when a user interface exists and false without one. The user sees any
        /// message, and a free program build then opens the license dialog.
        /// </summary>
        public async Task<bool> VerifyLicenseAsync(bool ForceScan, List<int> ServerIdsToValidate = null, MftEntities EntitiesContext = null)
        {
            bool tempVerifyLicense = false;
            int RoutineIndex = 0;
            string Msg = "";
            try
            {
                RoutineIndex = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".VerifyLicenseAsync");

                try
                {
                    Msg = await GetLicensesAsync(ForceScan, false, ServerIdsToValidate, null, "", EntitiesContext);
                }

                catch (Exception)
                {
                }

                tempVerifyLicense = cSPILicense.LicenseSummaries.Count > 0;
                bool FreeProgram = false;

                if (!tempVerifyLicense)
                {
                    // The no-license text is added once per instance; later calls only set the
                    // free-program flag.
                    if (!m_DisplayedNoLicenseMsg)
                    {
                        m_DisplayedNoLicenseMsg = true;
                        if ((Msg ?? "").Length > 0)
                            Msg = Msg + Environment.NewLine;
                        if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MFTOnlineFreeApp)
                        {
                            FreeProgram = true;
                            Msg = Msg + string.Format(SPIBaseSource.SPI_Msg(6446), SPIBaseSource.cSPI.ProductName) + "\r\n\r\n" + SPIBaseSource.SPI_Msg(6447) + SPIBaseSource.SPI_Msg(6448);
                        }
                        else
                            Msg = Msg + string.Format(SPIBaseSource.SPI_Msg(2863), SPIBaseSource.cSPI.ProductName) + SPIBaseSource.SPI_Msg(2864);
                    }
                    else if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MFTOnlineFreeApp)
                    {
                        FreeProgram = true;
                    }

                    // Example: with no summaries and a user interface this is true, so the caller
                    // goes on after the alert; with no user interface it is false.
                    tempVerifyLicense = !SPIBaseSource.cSPI.NoUserInterface;
                }
                else
                {
                    tempVerifyLicense = true;
                }

                if ((Msg ?? "").Length > 0 && !(SPIBaseSource.cSPI.NoUserInterface))
                {
                    g_WPFThemes.DisplayAlert(Msg);

                    if (FreeProgram)
                    {
                        // The second call passes DisplayLicenses true with no forced scan, which
                        // opens the license dialog.
                        Msg = await GetLicensesAsync(false, true, ServerIdsToValidate, null, "", EntitiesContext);
                        if ((Msg ?? "").Length > 0)
                            g_WPFThemes.DisplayAlert(Msg);
                    }
                }

                return tempVerifyLicense;
            }

            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex);
                // Any other error is reported through DebugNotify and the method returns false.
                return default(bool);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIndex);
            }
        }

        /// <summary>
        /// Discards the temporary license by deleting the audit file and clearing the TempLicense
        /// and TempLicense-1 control values. The next PrepareGetLicensesAsync then starts from an
        /// empty temporary license. Returns true or throws.
        /// </summary>
        public async Task<bool> DisplayActiveAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayActiveAsync");

                if (File.Exists(AuditPath + AuditFileName))
                    File.Delete(AuditPath + AuditFileName);
                await g_cMftDb.ControlValueSetAsync("TempLicense", "");
                await g_cMftDb.ControlValueSetAsync("TempLicense-1", "");

                return true;
            }

            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void ServerSet_GettingServerInfo(string ServerName)
        {
            if (GettingServerInfo != null)
                GettingServerInfo(ServerName);
        }

        public bool UsesServersTable(SPIBase.ProductIds ProductId)
        {
            return true;
        }

        /// <summary>
        /// Text dump of every summary: one block per product, holding its key name and the
        /// summary's ToString output.
        /// </summary>
        public string DisplayLicenses()
        {
            StringBuilder Ret = new StringBuilder(8192);

            foreach (KeyValuePair<SPIBase.ProductIds, MELRADEX_LicenseSummary> Pair in cSPILicense.LicenseSummaries)
            {
                Ret.AppendFormat("Product={0}", Pair.Key.ToString());
                Ret.Append("\r\n");
                Ret.AppendLine(Pair.Value.ToString());
                Ret.Append("\r\n");
            }

            return Ret.ToString();
        }

        /// <summary>
        /// True while GetLicensesAsync has the license dialog open; PrepareGetLicensesAsync also
        /// forces a scan while it is set.
        /// </summary>
        private bool GetLicenses_Displaying;

        /// <summary>
        /// Counts the server probes UseServer has started in this instance.
        /// </summary>
        private int UseServer_ServerRecReChecks = 0;

        /// <summary>
        /// Refreshes one server record from a live probe and flags the record when its
        /// license-relevant fields changed. A probe runs for a record of unknown type, or, with no
        /// user interface, for a record not checked in six months, during the first ten seconds of
        /// such checks. It returns an SPIException describing a failure instead of throwing, or
        /// null.
        /// </summary>
        public SPIException UseServer(ComServiceItem ComService, string AgentReg1, string AgentReg2, Server ServerEntity, ref bool NeedLicenseUpdate, Guid JobId, string JobDisplayId)
        {
            SPIException Response = null;
            int RoutineIdx = 0;
            DateTime ToDay = default(DateTime);
            bool NeedCheck = false;
            ServerInfo SvrInfo = null;
            string CurrentLTI = SPIBaseSource.cSPI.LogTaskId;

            Response = null;
            NeedLicenseUpdate = false;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".UseServer");
                ToDay = DateTime.UtcNow.Date;
                NeedCheck = ServerEntity.SV_Type == (int)SV_101_TYPES.SV_TYPE_UNKNOWN;
                if (!NeedCheck && SPIBaseSource.cSPI.NoUserInterface)
                {
                    // Example: without a user interface, a record last checked seven months ago is
                    // probed if no such probe has started, or if the first one began less than ten
                    // seconds ago. The first such probe stamps UseServer_TimeFirstValidate.
                    NeedCheck = ServerEntity.DateChecked.AddMonths(6) < ToDay && (UseServer_TimeFirstValidate == SPIBase.DBDateZero || DateTime.UtcNow < UseServer_TimeFirstValidate.AddSeconds(10));
                    if (NeedCheck && UseServer_TimeFirstValidate == SPIBase.DBDateZero)
                        UseServer_TimeFirstValidate = DateTime.UtcNow;
                }
                if (NeedCheck)
                {
                    // A probe needs either a storage record, which is described without contacting
                    // anything, or a connected file I/O service.
                    if (ServerEntity.StorageType != 0 | (ComService != null && ComService.FileIOConnected))
                    {
                        // The original type, flags and Security2 are kept so that changes can be
                        // detected after the probe.
                        SV_101_TYPES OrgType = (SV_101_TYPES)ServerEntity.SV_Type;
                        int OrgFlags = ServerEntity.Flags;
                        int OrgSecurity2 = ServerEntity.Security2;

                        ServerInfo ccSvrInfo = null;
                        UseServer_ServerRecReChecks += 1;
                        if (ServerEntity.StorageType != 0)
                        {
                            ccSvrInfo = new ServerInfo();
                            ccSvrInfo.SV_Type = SV_101_TYPES.SV_TYPE_SERVER;
                            ccSvrInfo.VersionMajor = 0;
                            ccSvrInfo.VersionMinor = 0;
                            ccSvrInfo.SID = "";
                            ccSvrInfo.DomainName = "";
                            ccSvrInfo.Provider = "Storage Account";
                            ccSvrInfo.NetType = 0;
                            ccSvrInfo.Flags = ServerInfo.SPIServerInfoFlags.Server;
                            ServerEntity.DateChecked = DateTime.UtcNow;
                        }
                        else
                        {
                            SPIStdEnumLib.SPIEnums.TokenPrivileges rPriv = SPIStdEnumLib.SPIEnums.TokenPrivileges.SeNoPrivilege;
                            SPIException ccEx = null;
                            ServerInfo ccSvrInfo1 = null;
                            // LogTaskId is set to the caller's value before the request; finally
                            // restores it again.
                            SPIBaseSource.cSPI.LogTaskId = CurrentLTI;

                            FileTaskRequest cTaskRequest = new FileTaskRequest(0);
                            cTaskRequest.FileAction = FileTaskRequest.ActionRequests.ServerInfo;
                            cTaskRequest.ComServerName = ComService.ComServerName;
                            cTaskRequest.ComServiceAccessName = ComService.AccessName;
                            cTaskRequest.AgentReg1 = AgentReg1;
                            cTaskRequest.AgentReg2 = AgentReg2;
                            cTaskRequest.JobDisplayId = JobDisplayId;
                            cTaskRequest.JobId = JobId;
                            cTaskRequest.ServerInfo = new ServerInfo();
                            cTaskRequest.ServerInfo.ServerName = ServerEntity.ServerName;
                            cTaskRequest.ServerInfo.RequiredPrivileges = rPriv;
                            cTaskRequest = ComService.FileIOFileTaskRequest(cTaskRequest, true, true, 20000);
                            // A transport exception yields an empty ServerInfo with error code
                            // 1201. Otherwise a zero error code takes the service's error number
                            // when one is reported.
                            if (cTaskRequest.ex != null)
                            {
                                ccSvrInfo1 = new ServerInfo();
                                ccEx = cTaskRequest.ex;
                            }
                            else
                            {
                                ccSvrInfo1 = cTaskRequest.ServerInfo;
                                if (ccSvrInfo1.ErrorCode == 0 && cTaskRequest.exData != null && cTaskRequest.exData.ErrNumber != 0)
                                    ccSvrInfo1.ErrorCode = cTaskRequest.exData.ErrNumber;
                            }
                            if (ccEx != null)
                                ccSvrInfo1.ErrorCode = 1201;
                            // An error is ignored when the probe still returned a known type and a
                            // major version above zero.
                            if (ccSvrInfo1.SV_Type != SV_101_TYPES.SV_TYPE_UNKNOWN && ccSvrInfo1.VersionMajor > 0 && ccSvrInfo1.ErrorCode != 0)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Ignoring error={0} 0x{0:x} from GetServerInfo", ccSvrInfo1.ErrorCode));
                                ccSvrInfo1.ErrorCode = 0;
                            }
                            if (ccSvrInfo1.ErrorCode == 0)
                                ccSvrInfo = ccSvrInfo1;
                            else
                            {
                                ccSvrInfo = new ServerInfo();
                                ccSvrInfo.ErrorCode = ccSvrInfo1.ErrorCode;
                            }
                            // Any remaining error except 53 is replaced by a plain server
                            // description with provider "unknown". Error 53 keeps the empty
                            // ServerInfo, which carries only the code.
                            if (ccSvrInfo.ErrorCode != 0 && ccSvrInfo.ErrorCode != 53)
                            {
                                ccSvrInfo.SV_Type = SV_101_TYPES.SV_TYPE_SERVER;
                                ccSvrInfo.VersionMajor = 0;
                                ccSvrInfo.VersionMinor = 0;
                                ccSvrInfo.SID = "";
                                ccSvrInfo.DomainName = "";
                                ccSvrInfo.Provider = "unknown";
                                ccSvrInfo.NetType = 0;
                                ccSvrInfo.Flags = ServerInfo.SPIServerInfoFlags.Server;
                            }
                        }
                        SvrInfo = ccSvrInfo;
                        CopySvrInfoToRecord(ServerEntity, SvrInfo);
                        ServerEntity.DateChecked = DateTime.UtcNow;

                        // A known type sets or clears the workstation flag according to the Server
                        // flag from the probe.
                        if (SvrInfo.SV_Type != SV_101_TYPES.SV_TYPE_UNKNOWN)
                        {
                            if ((SvrInfo.Flags & ServerInfo.SPIServerInfoFlags.Server) != 0)
                                ServerEntity.Flags = ServerEntity.Flags & ~ServerFlag_Workstation;
                            else
                                ServerEntity.Flags = ServerEntity.Flags | ServerFlag_Workstation;
                        }
                        if (SPICrypto.Symmetric.TranslateFrom(ServerEntity.Security, 3) != ServerEntity.ServerName.ToUpperInvariant())
                        {
                            ServerEntity.Security = SPICrypto.Symmetric.TranslateTo(ServerEntity.ServerName.ToUpperInvariant(), 3);
                            NeedLicenseUpdate = true;
                        }
                        ServerEntity.Security2 = Servers_Security2_Calc(ServerEntity);
                        // A change of type, flags or Security2, or a Security rewrite, sets
                        // NeedLicenseUpdate. The record then gets ServerFlag_NeedLicenseUpdate and
                        // a new AlterDate, which makes the next unforced MarkServerRecordsAsync
                        // scan.
                        NeedLicenseUpdate = NeedLicenseUpdate || OrgType != SvrInfo.SV_Type || OrgFlags != ServerEntity.Flags || !(OrgSecurity2 == ServerEntity.Security2);

                        if (NeedLicenseUpdate)
                        {
                            ServerEntity.Flags |= ServerFlag_NeedLicenseUpdate;
                            ServerEntity.AlterDate = DateTime.UtcNow;
                        }
                    }
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    TraceLicenses(ServerEntity);
            }

            catch (Exception ex)
            {
                // Failures become a fatal file-handling SPIException naming the server;
                // NeedLicenseUpdate keeps whatever value it had reached.
                Response = new SPIException(SPIBaseSource.cSPI, ex, 0, string.Format("Unable to access '{0}'. ", ServerEntity.ServerName), SPIBase.EventSeverity.Fatal, SPIBase.EventCategory.FileHandling);
            }

            finally
            {
                // Restores the caller's LogTaskId on every path, including failures during the
                // probe.
                SPIBaseSource.cSPI.LogTaskId = CurrentLTI;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            return Response;
        }

        /// <summary>
        /// Copies probe results into a server record, assigning a field only when its value
        /// differs. The domain name is copied only for ordinary machines, and only when the probe
        /// returned a server name.
        /// </summary>
        private void CopySvrInfoToRecord(Server ServerEntity, ServerInfo SvrInfo)
        {
            if (ServerEntity.StorageType == 0)
            {
                if ((SvrInfo.ServerName ?? "").Length > 0 && ServerEntity.DomainName != SvrInfo.DomainName)
                    ServerEntity.DomainName = SvrInfo.DomainName;
            }
            if (SPICrypto.Symmetric.TranslateFrom(ServerEntity.Security, 3) != ServerEntity.ServerName.ToUpperInvariant())
                ServerEntity.Security = SPICrypto.Symmetric.TranslateTo(ServerEntity.ServerName.ToUpperInvariant(), 3);
            if (ServerEntity.Provider != SvrInfo.Provider)
                ServerEntity.Provider = SvrInfo.Provider;
            // The 32-bit NetType is split, high 16 bits to NetType and low 16 bits to NetSubType.
            // Example: 0x00030002 gives NetType 3 and NetSubType 2, while a low half of 0xFFFF
            // becomes -1 through the short cast.
            short NewNetType = (short)(SvrInfo.NetType >> 16);
            if (ServerEntity.NetType != NewNetType)
                ServerEntity.NetType = NewNetType;
            short NewNetSubType = (short)(SvrInfo.NetType & 0xFFFF);
            if (ServerEntity.NetSubType != NewNetSubType)
                ServerEntity.NetSubType = (int)NewNetSubType;
            if (ServerEntity.VersionMajor != SvrInfo.VersionMajor)
                ServerEntity.VersionMajor = (int)SvrInfo.VersionMajor;
            if (ServerEntity.VersionMinor != SvrInfo.VersionMinor)
                ServerEntity.VersionMinor = (int)SvrInfo.VersionMinor;
            if (ServerEntity.SV_Type != (int)SvrInfo.SV_Type)
                ServerEntity.SV_Type = (int)SvrInfo.SV_Type;
            if (ServerEntity.SV_Flags != (int)SvrInfo.Flags)
                ServerEntity.SV_Flags = (int)SvrInfo.Flags;
            // Security2 is recomputed last because it depends on SV_Type and SV_Flags, which are
            // set just above.
            int CalcSecurity = Servers_Security2_Calc(ServerEntity);
            if (ServerEntity.Security2 != CalcSecurity)
                ServerEntity.Security2 = CalcSecurity;
        }

        /// <summary>
        /// Derives an integer from the record's id, licensed and product use, type, flags and check
        /// date. Any of those fields changing calls for a new Security2, which
        /// MarkServerRecordsAsync and UseServer compare against the stored value.
        /// </summary>
        private int Servers_Security2_Calc(Server ServerRecord)
        {
            int Response = 0;
            try
            {
                decimal ccDate = ServerRecord.DateChecked.Year * 13 + ServerRecord.DateChecked.Day;
                while (ccDate > int.MaxValue)
                    ccDate -= 2147483626;
                // * and % bind before -, so only (ProductUse * 17) % 13 is subtracted, all in int
                // arithmetic. Example: ServerId 2, LicensedUse 1, ProductUse 3, SV_Type 0 and
                // SV_Flags 1 give 190 + 2 - 12 + 0 + 1 = 181.
                decimal ccSec = (ServerRecord.ServerId * 95 + ServerRecord.LicensedUse * 2 - ServerRecord.ProductUse * 17 % 13 + ServerRecord.SV_Type % 813 + ServerRecord.SV_Flags);
                // 4 * SV_Flags * 7 / 3 uses integer division, so with SV_Flags 1 the term is 28 /
                // 3 = 9.
                ccSec = ccSec * (ccDate % 37 + ServerRecord.DateChecked.Month) + ServerRecord.ServerId * 3 + (ServerRecord.DateChecked.Day * ServerRecord.ServerId) + 4 * ServerRecord.SV_Flags * 7 / 3;
                ccSec = ccSec % 16777216;
                // The remainder keeps the magnitude below 16777216, then 13 and the value's
                // remainder by 17 are added. Example: 1000 becomes 1000 + 13 + 14 = 1027.
                Response = Convert.ToInt32(ccSec + 13 + ccSec % 17);
            }

            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            return Response;
        }

        /// <summary>
        /// Logs the record's workstation or server classification and its licensed products, and
        /// only while logging is active.
        /// </summary>
        private void TraceLicenses(Server ServerEntity)
        {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                StringBuilder Message = new StringBuilder(1024);
                Message.Append(ServerEntity.ServerName);
                if ((ServerEntity.Flags & ServerFlag_Workstation) != 0)
                    Message.Append(" is licensed as a Workstation for: ");
                else
                    Message.Append(" is licensed as a Server for: ");
                if ((ServerEntity.LicensedUse & (int)ProductFlags.MFTClient) != 0) Message.Append("MFTClient, ");
                if ((ServerEntity.LicensedUse & (int)ProductFlags.MFTHub) != 0) Message.Append("MFTHub, ");
                if ((ServerEntity.LicensedUse & (int)ProductFlags.FileClient) != 0) Message.Append("MFTServer, ");
                SPIBaseSource.cSPI.cSPILog.InsertMsg(Message.ToString());
            }
        }
    }
}
