/*
 * Stores and reads named settings in the SPI_Controls table, one row per item name, through typed
 * get and set overloads. Strings and Guids go to StringValue, int, long and bool go to
 * BigIntValue, double goes to FloatValue and DateTime goes to DateValue. The constructor must run
 * first, because it installs the shared SPI instance that every method here uses for
 * SPIEnter/SPIExit tracing, logging and error attachment. Each call opens its own entities wrapper
 * at ReadCommitted, looks the row up by ItemName, and disposes the wrapper before returning.
 * Setters find or create the row, stamp the hub, UTC time and user, then save. Getters fall back
 * to the caller's default when the row is missing.
 */
#pragma warning disable CA1416 // Validate platform compatibility
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using MFTDbHistoryLib;
using SPICryptoLib;
using SPIComConfigLib;
using LandaRia;
using WelreRix;
using static WelreRix.EntityHelper;



namespace MFTDbHubLib
{
    public partial class MFTDbHub
    {
        /// <summary>
        /// Prefix for every trace name passed to SPIEnter in this class, giving names such as
        /// "MFTDbHub.ControlValueGetAsync".
        /// </summary>
        private string ModuleName = "MFTDbHub";

        /// <summary>
        /// Created empty with the hub, so callers can add entries without first checking for null.
        /// </summary>
        public Dictionary<int, MFTDBHistory> MFTDbHistoryDictionary = new Dictionary<int, MFTDBHistory>();
        /// <summary>
        /// An initial and maximum count of 1 means at most one caller holds it at a time. Because
        /// it is a SemaphoreSlim, it can be awaited with WaitAsync, which a lock statement cannot
        /// do across an await.
        /// </summary>
        private SemaphoreSlim ControlNumIncrement_LockDB = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts empty for each hub instance, mapping long keys to Guid values.
        /// </summary>
        private Dictionary<long, Guid> BuildDBConfigDataset_SavedServiceConfigIds = new Dictionary<long, Guid>();

        /// <summary>
        /// The ADO.NET invariant name of the SQL Server client provider, which stays the provider
        /// unless something assigns another.
        /// </summary>
        private string DBProviderName { get; set; } = "System.Data.SqlClient";

        /// <summary>
        /// This field and the string fields below start as empty strings rather than null, so
        /// string operations on them need no null check before they are assigned.
        /// </summary>
        private string m_RegisterKey = "";
        private string _DBProviderConnectionString = "";
        /// <summary>
        /// -1 until a hub id is assigned.
        /// </summary>
        private short _HubId = -1;
        private string _HubName = "";
        private Guid _DBGuid = Guid.Empty;

        #region "Constructors"
        /// <summary>
        /// Must run before any ControlValue method, since those all dereference SPIBaseSource.cSPI,
        /// which is assigned here.
        /// </summary>
        public MFTDbHub(SPIBase clsSPI, SPIComConfig clsSPIComConfig)
        {
            // Holds the index returned by SPIEnter, so the finally block closes the same trace
            // entry that was opened.
            int idx = 0;

            try
            {
                // Assigned before SPIEnter because tracing, logging and the crypto helper all use
                // this shared instance.
                SPIBaseSource.cSPI = clsSPI;
                // The returned index identifies this trace entry, and SPIExit in the finally block
                // receives it back.
                idx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.SPI);
                SPIBaseSource.cSPI.TraceDLLVersion();
                // Created only after cSPI is set, since the crypto helper is handed that same
                // instance.
                cCrypto = new SPICrypto(SPIBaseSource.cSPI);
                // The entity helper uses this same SPI instance for its own tracing.
                WelreRix.EntityHelper.SetSPICommon(clsSPI); 
                // Stored for later use by other members; the constructor itself does not read it.
                m_clsSPIComConfig = clsSPIComConfig;
            }
            catch (Exception ex)
            {
                // Attaches the error to the trace and rethrows, so construction never completes
                // after a failure.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // Always balances the SPIEnter above, even when the constructor throws.
                SPIBaseSource.cSPI.SPIExit(idx);
            }
        }
        #endregion

        #region "SPI_Control_Table_Access"
        // ControlValueGet() and ControlValueSet() for STRING ................
        public async Task<string> ControlValueGetAsync(string ItemName, string DefaultValue)
        {
            // RoutineIdx starts at 0 so the finally block can still call SPIExit if SPIEnter
            // itself throws.
            int RoutineIdx = 0;
            // Seeded with the default so the finally log has a value to report even when the query
            // fails.
            string tempControlValueGet = DefaultValue;
            // Entry, query and return share one try, so any failure, including one inside
            // SPIEnter, passes through the same catch and finally.
            try
            {
                // Every get overload enters under this same trace name, so the trace shows which
                // item was read but not which value type was asked for.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);

                // Each call opens and disposes its own wrapper at ReadCommitted, so no context or
                // transaction is shared between calls.
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    // The context belongs to the wrapper and is disposed with it, so the query
                    // must finish inside this using block.
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // Only the StringValue column is projected, so no entity is loaded or tracked
                    // and the first matching row wins.
                    tempControlValueGet = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).Select(i => i.StringValue).FirstOrDefaultAsync(); }, "ControlValueGet");
                    // A row holding an empty or null string counts as absent, so an empty string
                    // can never be read back; the caller gets DefaultValue instead.
                    if ((tempControlValueGet ?? string.Empty).Length == 0) { tempControlValueGet = DefaultValue; }
                }
                // Returning from inside try still runs finally, which logs and closes the trace
                // only after the awaited query has completed.
                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the original exception with its stack trace, so callers
                // see the underlying database or conversion error.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // This runs in finally, so it also logs on failure, reporting whatever value was
                // last assigned, usually the default.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet, true, true); }
                // Runs after the log message, so the trace exit is the last thing recorded for
                // this call.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Creates the row on first save, otherwise updates it; always returns true and reports
        /// failure only by throwing.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, string NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // Tracked query, unlike the getters, because the found entity is modified and
                    // saved through this context.
                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    // Null means no row has this ItemName yet. A found row is updated in place,
                    // and its other value columns keep what they held.
                    if (Link == null)
                    {
                        // Only ItemName is set here; the other value columns of a new row keep
                        // whatever the entity defaults to.
                        Link = new SPI_Control { ItemName = ItemName };
                        // Add marks the new entity as Added, so the save below inserts it instead
                        // of updating it.
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    // Every save stamps the hub, UTC time and user, whether or not the value
                    // actually changed.
                    Link.AlterHubId = HubId;
                    // Null is stored as "", which the string getter then treats as missing and
                    // replaces with its default.
                    Link.StringValue = NewValue ?? "";
                    // UtcNow keeps the audit time independent of the server's local time zone.
                    Link.AlterDate = DateTime.UtcNow;
                    // Records who made the change, using the combined user and machine names from
                    // the SPI base library.
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    // Awaited inside the using block so the context is still alive while the save
                    // runs. If the save throws, the success log and the return below are skipped.
                    await SaveChangesAsync(EntitiesContext);;
                }
                // Logged only after the save succeeds; a failed save is reported through
                // SPI_AssertErrAttach instead.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + (NewValue ?? ""), true, true); }
                // The result carries no information, since any failure has already left through
                // the catch.
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        // ControlValueGet() and ControlValueSet() for INTEGER ................
        public async Task<int> ControlValueGetAsync(string ItemName, int DefaultValue)
        {
            int RoutineIdx = 0;
            int tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);
                // A fresh ReadCommitted wrapper per call means two reads of the same item may see
                // different values if a setter saves in between.
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // AsNoTracking because the row is only read.
                    SPI_Control Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "DBValue");
                    // The default applies only when no row has this name; an existing row returns
                    // its BigIntValue even if only a string, date or float setter ever wrote it.
                    if (Temp == null) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = Convert.ToInt32(Temp.BigIntValue); }
                }
                // Reached only if the conversion succeeded. For example, a BigIntValue of 42
                // returns 42, while 3,000,000,000 exceeds int.MaxValue (2,147,483,647), so
                // Convert.ToInt32 throws OverflowException before this return.
                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                // An OverflowException from the conversion also lands here and is attached and
                // rethrown like a database error.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // "n0" adds group separators with no decimals, so 1234567 logs as 1,234,567 under
                // an en-US culture.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet.ToString("n0"), true, true); }
                // Closes the trace entry even after an overflow, so the enter and exit calls stay
                // paired.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        // ControlValueGet() and ControlValueSet() for BOOLEAN ................
        public async Task<bool> ControlValueGetAsync(string ItemName, bool DefaultValue)
        {
            int RoutineIdx = 0;
            bool tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // The whole row is read untracked, but only BigIntValue is used. A row created
                    // only by the string, float or date setters yields whatever BigIntValue that
                    // row holds.
                    SPI_Control Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "DBValue");
                    // A missing row gives the default. Otherwise Convert.ToBoolean maps 0 to false
                    // and any other number to true, so a stored 7 or -1 reads as true.
                    if (Temp == null) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = Convert.ToBoolean(Temp.BigIntValue); }
                }

                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // A bool concatenates as True or False, so the log shows those words, not the
                // stored 1 or 0.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet, true, true); }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Writes BigIntValue, so it overwrites any flag or 64-bit value stored under the same
        /// name.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, int NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // The query is tracked so that the change to BigIntValue on a found row is
                    // detected when the context saves.
                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // The int widens without loss, so any int written here reads back unchanged
                    // through both the int and the long getters.
                    Link.BigIntValue = NewValue;
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // Logged after the using block, so only a completed save is reported.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue.ToString("n0"), true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Stores the flag as 1 or 0 in BigIntValue, which the integer getters read back as plain
        /// numbers.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, bool NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // This shares the row with the int and long setters, so writing a flag
                    // replaces any number stored under the same name with 1 or 0.
                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // Only 1 and 0 are written, though the getter accepts any nonzero value as
                    // true.
                    Link.BigIntValue = NewValue ? 1 : 0;
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // The flag logs as True or False, not as the 1 or 0 written to BigIntValue.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue, true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        // ControlValueGet() and ControlValueSet() for INTEGER64 ................
        public async Task<long> ControlValueGetAsync(string ItemName, long DefaultValue)
        {
            int RoutineIdx = 0;
            long tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    SPI_Control Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "DBValue");
                    // A missing row gives the default. Otherwise Convert.ToInt64 reads the full
                    // 64-bit value, so 3,000,000,000 comes back intact here even though the int
                    // getter would throw for it.
                    if (Temp == null) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = Convert.ToInt64(Temp.BigIntValue); }
                }
                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // Logs with group separators, the same as the int getter.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet.ToString("n0"), true, true); }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Values beyond the int range are accepted here but make the int getter throw for the same
        /// item.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, long NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // No range check is made, so any long, from long.MinValue to long.MaxValue, is
                    // assigned as given.
                    Link.BigIntValue = NewValue;
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // The "n0" format means 3000000000 is logged as 3,000,000,000 under an en-US
                // culture.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue.ToString("n0"), true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        // ControlValueGet() and ControlValueSet() for FLOAT ................
        public async Task<double> ControlValueGetAsync(string ItemName, double DefaultValue)
        {
            int RoutineIdx = 0;
            double tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    SPI_Control Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "DBValue");
                    // A missing row gives the default. Otherwise only FloatValue is read, so an
                    // int, long or bool stored under the same name is not seen here.
                    if (Temp == null) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = Convert.ToDouble(Temp.FloatValue); }
                }

                // The value comes back as it is; there is no rounding between the column and the
                // caller.
                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // Default culture formatting, so the logged decimal separator depends on the
                // machine.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet, true, true); }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// FloatValue only; the other value columns of the row keep their values.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, double NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // Only FloatValue changes, so a BigIntValue or StringValue already on the row
                    // is left as it was.
                    Link.FloatValue = NewValue;
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // Default double formatting, so a value of 0.1 logs as 0.1 with the machine's
                // decimal separator.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue, true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        // ControlValueGet() and ControlValueSet() for DATETIME ................
        public async Task<DateTime> ControlValueGetAsync(string ItemName, DateTime DefaultValue)
        {
            int RoutineIdx = 0;
            DateTime tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // The row is read untracked, and only its DateValue is used.
                    SPI_Control Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "DBValue");
                    // A missing row gives the default. An existing row returns its DateValue,
                    // whichever setter created that row.
                    if (Temp == null) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = Convert.ToDateTime(Temp.DateValue); }
                }

                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // DateTime concatenation follows the current culture, so the same value can log
                // differently on different machines.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet, true, true); }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }


        // ControlValueGet() and ControlValueSet() for SQL_GUID ................
        public async Task<Guid> ControlValueGetAsync(string ItemName, Guid DefaultValue)
        {
            int RoutineIdx = 0;
            Guid tempControlValueGet = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync", SPIBase.EnterExitTraceLevels.SPI);

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // This reads StringValue, the same column the string overloads use, so a
                    // string item and a Guid item cannot hold separate values under one name.
                    string Temp = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).Select(i => i.StringValue).FirstOrDefaultAsync(); }, "DBValue");
                    // An empty or null string gives DefaultValue, matching the string getter.
                    if ((Temp ?? string.Empty).Length == 0) { tempControlValueGet = DefaultValue; }
                    else { tempControlValueGet = new Guid(Temp); }
                }

                // Reached only after new Guid has parsed the text. A value such as "abc" written
                // by the string setter makes it throw FormatException, which the catch attaches
                // and rethrows.
                return tempControlValueGet;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                // On a parse failure this logs the default, because the field still holds the
                // value it was seeded with.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " returned as " + tempControlValueGet, true, true); }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// The date is stored unchanged, while AlterDate is always stamped in UTC; callers choose
        /// the Kind of the stored value.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, DateTime NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // The Kind is not normalized. A local time is saved as its clock value and
                    // read back unconverted by the DateTime getter.
                    Link.DateValue = NewValue;
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // NewValue is logged in the current culture's date format, not as stored.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue, true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Saves the identifier as text in StringValue, replacing any string stored under the same
        /// name.
        /// </summary>
        public async Task<bool> ControlValueSetAsync(string ItemName, Guid NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync", SPIBase.EnterExitTraceLevels.SPI);
                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // The query is tracked so that replacing StringValue on an existing row is
                    // saved by the context.
                    SPI_Control Link = await EntityHelper.ExecuteLinqQueryAsync(() => { return EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(); }, "ControlItem");
                    if (Link == null)
                    {
                        Link = new SPI_Control { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(Link);
                    }
                    Link.AlterHubId = HubId;
                    // Guid.ToString() gives the 36-character hyphenated form, which the Guid
                    // getter parses back.
                    Link.StringValue = NewValue.ToString();
                    Link.AlterDate = DateTime.UtcNow;
                    Link.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;

                    await SaveChangesAsync(EntitiesContext);;
                }
                // Logs the same hyphenated text that was written to StringValue.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg("Item=" + ItemName + " saved in the database as " + NewValue.ToString(), true, true); }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", ""); throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #endregion
    }
}
