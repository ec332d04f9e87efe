/*
 * Builds Entity Framework contexts for the configured SQL database and layers on them a key/value
 * store kept in the SPI_Controls table, plus helpers that run raw SQL, run script files and create
 * a new database. Both context factories turn the static DBProviderName and
 * DBProviderConnectionString into an entity connection string once, cache it in
 * _EntityConnectionString, then apply timeout, logging, deadlock priority and isolation to each
 * new context. Each ControlValueGet and ControlValueSet overload opens its own wrapper and reads
 * or upserts one row by ItemName. CreateNewDatabase chains these pieces: connection string,
 * database, schema, scripts, seed rows, control values.
 */
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SyncSQLDBLib
{
    public partial class SyncSQLDB
    {
        /// <summary>
        /// Creates a SureSyncEntities context that can be used for queries and SaveChanges. This 
        /// context can throw "cannot read record" exceptions when used in LINQ queries. Those
        /// are usually the result of concurrent changes to the database record due to normal
        /// multi-threading. 
        /// </summary>
        /// <param name="IsolationLevel">Sets the ReadCommitted isolation level when not specified.
        /// This setting is similar to Snapshot isolation, except that it still allows blocking for
        /// record updates. Setting to Serializable will force queries to block until all records
        /// in the queried range are committed by the transactions that wrote to the range. Any
        /// records that are subsequently read by a transaction will be locked in memory, preventing
        /// write locks on remaining records. This leads to very low concurrency and is very prone
        /// to unexpected and unresolvable dead-locks. The IsolationLevel argument is ignored on
        /// SQLite.</param>
        /// <returns>SureSyncEntities</returns>
        public SureSyncEntities CreateDBContext(IsolationLevel IsolationLevel = System.Data.IsolationLevel.ReadCommitted, int DeadlockPriority = 0,
            bool SuspendExecutionStrategy = false)
        {
            SureSyncEntities ReturnEntitiesContext = null;

            // The entity connection string is built only when none is cached and reused
            // afterwards, so a later change to DBProviderConnectionString reaches new contexts
            // only once _EntityConnectionString has been cleared; ValidateDB sets it to null at
            // the start of each open attempt for exactly this reason.
            if ((_EntityConnectionString ?? string.Empty).Length==0)
            {
                // Both static settings must be non-empty before the first context is built; null
                // counts as empty because of the ?? fallback, and the check is skipped entirely
                // once a cached entity string exists.
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
                if ((DBProviderName ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderName.");


                var EntityCsb = new EntityConnectionStringBuilder();
                EntityCsb.Metadata = @"res://*/SyncDBModel.csdl|res://*/SyncDBModel.ssdl|res://*/SyncDBModel.msl";
                EntityCsb.Provider = DBProviderName;
                // The provider string is the plain ADO.NET connection string; the builder wraps it
                // together with the metadata and provider name into the single entity connection
                // string that the generated context accepts.
                EntityCsb.ProviderConnectionString = DBProviderConnectionString;
                _EntityConnectionString = EntityCsb.ConnectionString;
            
            }

            // A new context is created on every call; the caller owns it and is responsible for
            // disposing it.
            ReturnEntitiesContext = new SureSyncEntities(_EntityConnectionString);

            // Generated SQL is routed into the SPI log only when logging is active and bit 0x10000
            // of DetailLevel is set; otherwise Database.Log stays unset and commands are not
            // echoed.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 0x10000) != 0)
                    ReturnEntitiesContext.Database.Log = SPIBaseSource.cSPI.cSPILog.InsertMsgString;

            // DefaultTimeout is static and in seconds (300 unless changed), so every context
            // created here gets the same command timeout; callers that need longer, such as
            // DeleteHistory and the database conversions, override it on their own context
            // afterwards.
            ReturnEntitiesContext.Database.CommandTimeout = DefaultTimeout;

            // Zero is the server's normal deadlock priority, so no statement is sent for it; any
            // other value goes through SetDeadlockPriority as a SQL command on this context.
            if (DeadlockPriority != 0)
                SetDeadlockPriority(DeadlockPriority, ReturnEntitiesContext);
            // ReadCommitted is the default and is skipped; any other level is sent as a SET
            // TRANSACTION ISOLATION LEVEL statement, and levels SetIsolationLevel does not map are
            // only logged.
            if (IsolationLevel != System.Data.IsolationLevel.ReadCommitted)
                SetIsolationLevel(IsolationLevel, ReturnEntitiesContext);

            // This setting lives on a type, not on the context, and is written on every call, so
            // it holds the value of the most recent context creation rather than one value per
            // context.
            MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

            // The log line records the values just applied, with DefaultTimeout and
            // DeadlockPriority in thousands-separated form.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                    string.Format("Created MFTEntitiesContext. DefaultTimeout={0:n0}, DeadlockPriority={1:n0}, SuspendExecutionStrategy={2}, IsolationLevel={3}",
                        DefaultTimeout, DeadlockPriority, SuspendExecutionStrategy, IsolationLevel));
            return ReturnEntitiesContext;
        }

        /// <summary>
        /// Creates a SureSyncEntities context that can be used for queries and SaveChanges. This 
        /// context can throw "cannot read record" exceptions when used in LINQ queries. Those
        /// are usually the result of concurrent changes to the database record due to normal
        /// multi-threading. 
        /// </summary>
        /// <param name="IsolationLevel">Sets the ReadCommitted isolation level when not specified.
        /// This setting is similar to Snapshot isolation, except that it still allows blocking for
        /// record updates. Setting to Serializable will force queries to block until all records
        /// in the queried range are committed by the transactions that wrote to the range. Any
        /// records that are subsequently read by a transaction will be locked in memory, preventing
        /// write locks on remaining records. This leads to very low concurrency and is very prone
        /// to unexpected and unresolvable dead-locks. The IsolationLevel argument is ignored on
        /// SQLite.</param>
        /// <returns>SureSyncEntitiesWrapper</returns>
        public SureSyncEntitiesWrapper CreateSureSyncEntitiesWrapper(IsolationLevel IsolationLevel = System.Data.IsolationLevel.ReadCommitted,
            int DeadlockPriority = 0, bool SuspendExecutionStrategy = false)
        {
            // Same steps as CreateDBContext, but the context is created inside a
            // SureSyncEntitiesWrapper and every setting is applied to its SureSyncEntities
            // property; every caller in this class holds the returned wrapper in a using block.
            SureSyncEntitiesWrapper ReturnEntitiesContext = null;

            if ((_EntityConnectionString ?? string.Empty).Length == 0)
            {
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
                if ((DBProviderName ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderName.");


                var EntityCsb = new EntityConnectionStringBuilder();
                EntityCsb.Metadata = @"res://*/SyncDBModel.csdl|res://*/SyncDBModel.ssdl|res://*/SyncDBModel.msl";
                EntityCsb.Provider = DBProviderName;
                EntityCsb.ProviderConnectionString = DBProviderConnectionString;
                _EntityConnectionString = EntityCsb.ConnectionString;

            }

            // The wrapper is built from the same cached entity connection string, so both
            // factories point at whichever database was cached first.
            ReturnEntitiesContext = new SureSyncEntitiesWrapper(_EntityConnectionString);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 0x10000) != 0)
                    ReturnEntitiesContext.SureSyncEntities.Database.Log = SPIBaseSource.cSPI.cSPILog.InsertMsgString;

            ReturnEntitiesContext.SureSyncEntities.Database.CommandTimeout = DefaultTimeout;

            if (DeadlockPriority != 0)
                SetDeadlockPriority(DeadlockPriority, ReturnEntitiesContext.SureSyncEntities);
            if (IsolationLevel != System.Data.IsolationLevel.ReadCommitted)
                SetIsolationLevel(IsolationLevel, ReturnEntitiesContext.SureSyncEntities);

            MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

            // The static SureSyncEntitiesWrapper.NumActiveContexts value is logged together with
            // the settings that were applied.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                    "NumActiveContexts={0:n0}, DefaultTimeout={1:n0}, DeadlockPriority={2:n0}, SuspendExecutionStrategy={3}, IsolationLevel={4}",
                    SureSyncEntitiesWrapper.NumActiveContexts, DefaultTimeout, DeadlockPriority, SuspendExecutionStrategy, IsolationLevel));
            return ReturnEntitiesContext;
        }

        /// <summary>
        /// Sends SET DEADLOCK_PRIORITY with the number as text; SQL Server accepts -10 to 10, and
        /// an out-of-range value fails when the command runs. Example: 5 is sent as SET
        /// DEADLOCK_PRIORITY 5.
        /// </summary>
        public void SetDeadlockPriority(int DeadlockPriority, SureSyncEntities EntitiesContext)
        {
            ExecuteSqlCommand(EntitiesContext, "SET DEADLOCK_PRIORITY " + DeadlockPriority.ToString());
        }

        /// <summary>
        /// Maps the System.Data isolation enum to the matching T-SQL statement and runs it on the
        /// given context through ExecuteSqlCommand.
        /// </summary>
        public void SetIsolationLevel(IsolationLevel IsolationLevel, SureSyncEntities EntitiesContext)
        {
            switch (IsolationLevel)
            {
                case System.Data.IsolationLevel.ReadCommitted:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
                    break;
                case System.Data.IsolationLevel.ReadUncommitted:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                    break;
                case System.Data.IsolationLevel.RepeatableRead:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ");
                    break;
                case System.Data.IsolationLevel.Serializable:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
                    break;
                case System.Data.IsolationLevel.Snapshot:
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SNAPSHOT");
                    break;
                // Chaos, Unspecified and any other value send nothing; the context keeps whatever
                // level its connection already has, and only a log line records the request.
                default:
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("IsolationLevel={0} is unsupported. ",
                            IsolationLevel));
                    break;
            }

        }

        public int ExecuteSqlCommand(SureSyncEntities EntitiesContext, string sql, params object[] parameters)
        {
            var CallingModule = SPIBase.StackFrame(true);
            return EntityHelper.ExecuteSqlCommand(EntitiesContext, sql, DBProviderConnectionString, CallingModule, parameters);
        }

        /// <summary>
        /// Async twin of ExecuteSqlCommand; the stack frame is captured before the first await,
        /// while the method is still running on the caller's stack.
        /// </summary>
        public async Task<int> ExecuteSqlCommandAsync(SureSyncEntities EntitiesContext, string sql, params object[] parameters)
        {

            var CallingModule = SPIBase.StackFrame(true);
            return await EntityHelper.ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, CallingModule, parameters);
        }

        /// <summary>
        /// Returns the StringValue stored under ItemName, or DefaultValue when no row exists or its
        /// StringValue is null or empty. Example: a row holding an empty string returns
        /// DefaultValue, not the empty string.
        /// </summary>
        public string ControlValueGet(string ItemName, string DefaultValue)
        {
            string ReturnValue = null;
            int SPIReturn = 0;

            // Preset so that the finally block logs DefaultValue when the query throws before a
            // value is read.
            ReturnValue = DefaultValue;
            try
            {
                // The value from SPIEnter is handed to SPIExit in finally, so every exit path,
                // including the rethrow, closes the pair.
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                // ReadCommitted matches the factory default, so no SET statement is issued for
                // this read.
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // Only the StringValue column is projected; FirstOrDefault yields null when
                    // ItemName has no row. ExecuteLinqQuery runs the lambda under the label given
                    // as its second argument.
                    ReturnValue = EntityHelper.ExecuteLinqQuery<string>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).Select(i => i.StringValue).FirstOrDefault(), "ControlValueGet");
                    if ((ReturnValue??string.Empty).Length == 0)
                        ReturnValue = DefaultValue;
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                // Errors are attached to the SPI error chain and rethrown unchanged, so callers
                // see the original exception type.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Upserts ItemName with NewValue in StringValue. A missing row is created with empty
        /// strings and DBDateZero so its other text and date columns are filled before the first
        /// save; numeric columns of an existing row are left as they are.
        /// </summary>
        public void ControlValueSet(string ItemName, string NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // This query tracks the entity (no AsNoTracking), so the property changes made
                    // below are detected by SaveChanges.
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        // Add marks the new row for insert; the assignments after the if apply to
                        // both new and existing rows, so one SaveChanges either inserts or
                        // updates.
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    // A null NewValue is stored as an empty string, which ControlValueGet(string,
                    // string) later reads back as its default.
                    ControlItem.StringValue = NewValue ?? "";
                    // AlterDate is stamped in UTC and AlterUser with the combined user and machine
                    // names on every write.
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    // SaveChanges runs through EntityHelper with the current
                    // DBProviderConnectionString; any failure reaches the catch below and is
                    // rethrown.
                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}", ItemName, NewValue ?? ""));

            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Reads BigIntValue and narrows it to int in a checked context, so a stored value outside
        /// int range throws OverflowException, which is attached and rethrown. A missing row gives
        /// DefaultValue; an existing row always wins, even when its BigIntValue is zero.
        /// </summary>
        public int ControlValueGet(string ItemName, int DefaultValue)
        {
            int ReturnValue = 0;
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // AsNoTracking because the row is only read; the whole row is fetched and the
                    // needed column is picked in memory.
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(),"DBValue");
                    if (ControlItem == null)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = checked((int)ControlItem.BigIntValue);
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:n0}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Any nonzero BigIntValue reads as true through Convert.ToBoolean(long), so the -1 written
        /// by the bool setter and any other nonzero number give true, while 0 gives false. A
        /// missing row gives DefaultValue.
        /// </summary>
        public bool ControlValueGet(string ItemName, bool DefaultValue)
        {
            bool ReturnValue = false;
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(), "DBValue");
                    if (ControlItem == null)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = Convert.ToBoolean(ControlItem.BigIntValue);
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Stores NewValue in BigIntValue, widened to long; StringValue, FloatValue and DateValue
        /// of an existing row are untouched.
        /// </summary>
        public void ControlValueSet(string ItemName, int NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    ControlItem.BigIntValue = NewValue;
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }
        /// <summary>
        /// True is stored as -1 and false as 0 in BigIntValue; the bool reader treats any nonzero
        /// value as true, so both round-trip.
        /// </summary>
        public void ControlValueSet(string ItemName, bool NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    ControlItem.BigIntValue = ( NewValue ? -1 : 0 );
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Returns BigIntValue unchanged; unlike the int overload there is no narrowing, so the
        /// full 64-bit value comes back.
        /// </summary>
        public long ControlValueGet(string ItemName, long DefaultValue)
        {
            long ReturnValue = 0;
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(), "DBValue");
                    if (ControlItem == null)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = ControlItem.BigIntValue;
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:n0}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Stores the full 64-bit value; reading it back through the int overload throws once the
        /// value exceeds int range.
        /// </summary>
        public void ControlValueSet(string ItemName, long NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    ControlItem.BigIntValue = NewValue;
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Reads FloatValue, a column separate from BigIntValue; values saved through the integer
        /// or string setters are not converted into it.
        /// </summary>
        public double ControlValueGet(string ItemName, double DefaultValue)
        {
            double ReturnValue = 0;
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(), "DBValue");
                    if (ControlItem == null)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = ControlItem.FloatValue;
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Writes only FloatValue; BigIntValue and StringValue of an existing row are unchanged.
        /// </summary>
        public void ControlValueSet(string ItemName, double NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    ControlItem.FloatValue = NewValue;
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Returns DateValue through Convert.ToDateTime. Rows created by the other ControlValueSet
        /// overloads carry DBDateZero there, so an item never written as a date returns DBDateZero
        /// rather than DefaultValue.
        /// </summary>
        public DateTime ControlValueGet(string ItemName, DateTime DefaultValue)
        {
            DateTime ReturnValue = default(DateTime);
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).FirstOrDefault(), "DBValue");
                    if (ControlItem == null)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = Convert.ToDateTime(ControlItem.DateValue);
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:yyyy-MM-dd HH:mm:ss}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// The Guid is kept as text in StringValue; an empty or missing value yields DefaultValue,
        /// while text that is not a valid Guid makes new Guid(string) throw FormatException, which
        /// is rethrown.
        /// </summary>
        public Guid ControlValueGet(string ItemName, Guid DefaultValue)
        {
            Guid ReturnValue = default(Guid);
            int SPIReturn = 0;

            ReturnValue = DefaultValue;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<string>(()=>
                        EntitiesContext.SPI_Controls.AsNoTracking().Where(i => i.ItemName == ItemName).Select(i => i.StringValue).FirstOrDefault(), "DBValue");
                    if ((ControlItem??string.Empty).Length == 0)
                        ReturnValue = DefaultValue;
                    else
                        ReturnValue = new Guid(ControlItem);
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, ReturnValue));
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Writes DateValue, optionally as a compare-and-set. When OriginalValue is supplied and is
        /// not DBDateZero, an existing row is changed only if its DateValue still equals
        /// OriginalValue and differs from NewValue. Example: stored 10:00, OriginalValue 10:00,
        /// NewValue 11:00 saves 11:00; OriginalValue 09:00 leaves 10:00 in place. A missing row is
        /// always created.
        /// </summary>
        public void ControlValueSet(string ItemName, DateTime NewValue, DateTime? OriginalValue = null)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }
                    else
                    {
                        // Null or DBDateZero for OriginalValue skips both checks, so the value is
                        // written unconditionally.
                        if (OriginalValue != null && OriginalValue != SPIBase.DBDateZero)
                        {
                            // A stored value different from OriginalValue ends the call with only
                            // a log line; returning inside the using disposes the wrapper and
                            // still runs finally, but the saved-value log below is skipped.
                            if (OriginalValue != null && ControlItem.DateValue != OriginalValue)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                        "Item={0} OriginalValue={1:yyyy-MM-dd HH:mm:ss} does not match current value of {2:yyyy-MM-dd HH:mm:ss}",
                                        ItemName, OriginalValue, ControlItem.DateValue));
                                return;
                            }
                            // Equal new and stored values also return early, so no save happens
                            // that would only refresh AlterDate and AlterUser.
                            if (NewValue == ControlItem.DateValue)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                        "Item={0} is unchanged as {1:yyyy-MM-dd HH:mm:ss}",
                                        ItemName, NewValue));
                                return;
                            }
                        }
                    }

                    ControlItem.DateValue = NewValue;
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:yyyy-MM-dd HH:mm:ss}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }


        /// <summary>
        /// Stores Guid.ToString(), the hyphenated 36-character form, which the Guid reader parses
        /// back with new Guid(string).
        /// </summary>
        public void ControlValueSet(string ItemName, Guid NewValue)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                        EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control
                        {
                            ItemName = ItemName,
                            DateValue = SPIBase.DBDateZero,
                            AlterUser = "",
                            ItemDescription = "",
                            StringValue = ""
                        };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }

                    ControlItem.StringValue = NewValue.ToString();
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                    SaveChanges(EntitiesContext);
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}", ItemName, NewValue));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }


        /// <summary>
        /// Runs a script text batch by batch on the context: tabs become spaces, whole-line
        /// comments and blanks are dropped, trailing -- comments are cut, and lines are joined
        /// until a line starting with GO flushes the batch. Example: CREATE TABLE T (A int), GO,
        /// SELECT 1 -- x runs " CREATE TABLE T (A int)" then " SELECT 1 ". A failing batch is
        /// recorded and skipped, so later batches still run.
        /// </summary>
        private void ExecuteSQLScript(string SQLScript, SureSyncEntities EntitiesContext)
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);

                // RemoveEmptyEntries drops the empty entries between consecutive line breaks;
                // lines holding only spaces survive the split and are removed by the length check
                // after Trim.
                string[] SQLStatements = SQLScript.Replace("\t", " ").Split(new string[] { Environment.NewLine },
                    StringSplitOptions.RemoveEmptyEntries);
                string SQLBatch = "";
                foreach (var S in SQLStatements)
                {
                    string SQLCommand = S.Trim();

                    // remove comments...
                    if (SQLCommand.StartsWith("/*") || SQLCommand.StartsWith("--") || SQLCommand.Length == 0)
                        continue;
                    else
                    {
                        // Cuts at the first -- found after the first character; lines starting
                        // with -- were already skipped. Example: "SELECT 1 -- note" becomes
                        // "SELECT 1 ".
                        int i = SQLCommand.IndexOf("--");
                        if (i > 0)
                            SQLCommand = SQLCommand.Substring(0, i);
                    }

                    // Strip 'GO' commands from the end of statements.
                    if (SQLCommand.StartsWith("GO"))
                    {
                        // GO is a client-side batch separator, not T-SQL, so it is never sent; the
                        // accumulated batch is run and reset. Consecutive GO lines with nothing
                        // between them run nothing.
                        if ((SQLBatch ?? string.Empty).Length > 0)
                        {

                            // Errors from one batch are attached but not rethrown, so the rest of
                            // the script continues.
                            try
                            {
                                ExecuteSqlCommand(EntitiesContext, SQLBatch);
                            }
                            catch (Exception ex)
                            {
                                SPIBaseSource.SPI_AssertErrAttach(ex);
                            }

                        }
                        SQLBatch = "";
                    }
                    else
                    {
                        // Each kept line is prefixed with a space so words from adjacent lines
                        // don't run together.
                        SQLBatch += " " + SQLCommand;
                    }
                }

                // Runs the final batch when the script doesn't end with GO.
                if ((SQLBatch ?? string.Empty).Length > 0)
                {
                    try
                    {

                        ExecuteSqlCommand(EntitiesContext, SQLBatch);
                    }
                    catch (Exception ex)
                    {
                        SPIBaseSource.SPI_AssertErrAttach(ex);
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
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Creates or prepares the database DatabaseName on SQLInstanceName and installs the
        /// schema. It points the static DBProviderConnectionString at the target, creates the
        /// database through a connection without a catalog when it doesn't exist (or refuses an
        /// existing one that holds user tables), runs the model's DDL, changes collations, runs
        /// DBInitializeSS.sql, seeds folders, priorities and archive rules, then writes DBVersion,
        /// a new DatabaseGuid and ProductName. Register1 and Register2 arrive as plain user name
        /// and password.
        /// </summary>
        internal void CreateNewDatabase(string SQLInstanceName, string DatabaseName, string DatabasePath,
            string Register1, string Register2, string FailoverServer, System.Windows.Window ParentWindow)
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);

                // Clearing the cached Guid makes the next DBGuid read fetch the DatabaseGuid
                // written at the end of this method.
                _DBGuid = Guid.Empty;
                // Construct the "admin" connection string
                var ConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder();
                ConnectionString.ApplicationName = "EntityFramework";
                ConnectionString.DataSource = SQLInstanceName;
                ConnectionString.FailoverPartner = FailoverServer;
                ConnectionString.InitialCatalog = DatabaseName;
                // MultipleActiveResultSets lets a second command run on the connection while a
                // reader from the first is still open.
                ConnectionString.MultipleActiveResultSets = true;
                ConnectionString.AsynchronousProcessing = true;
                ConnectionString.ConnectRetryCount = 2;
                ConnectionString.MaxPoolSize = 200;
                EntityHelper.DisableTransparentNetworkIPResolution(ConnectionString);
                // Register2 decides the login mode: non-empty means SQL authentication with
                // Register1 as user, empty means Windows integrated security and Register1 is
                // ignored.
                if ((Register2 ?? string.Empty).Length > 0)
                {
                    ConnectionString.IntegratedSecurity = false;
                    ConnectionString.UserID = Register1;
                    ConnectionString.Password = Register2;
                }
                else
                    ConnectionString.IntegratedSecurity = true;

                // The context factories build their entity connection string from this static
                // value when none is cached yet; the finally block clears it again.
                DBProviderConnectionString = ConnectionString.ConnectionString;

                // Always apply the scripts -- doesn't hurt if it already exists.
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                    // Database.Exists() checks the catalog named in InitialCatalog; one branch
                    // creates it, the other insists it holds no user tables.
                    if (!((EntitiesContext.Database).Exists()))
                    {
                        // Now have to connect to the "master" database so we can create a new database...
                        var MasterConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder();
                        // This builder sets neither InitialCatalog nor FailoverPartner, so the
                        // login's default database serves as the context for CREATE DATABASE.
                        MasterConnectionString.ApplicationName = "EntityFramework";
                        MasterConnectionString.DataSource = SQLInstanceName;
                        MasterConnectionString.AsynchronousProcessing = true;
                        MasterConnectionString.ConnectRetryCount = 2;
                        MasterConnectionString.MaxPoolSize = 200;
                        EntityHelper.DisableTransparentNetworkIPResolution(MasterConnectionString);
                        if ((Register2 ?? string.Empty).Length > 0)
                        {
                            MasterConnectionString.IntegratedSecurity = false;
                            MasterConnectionString.UserID = Register1;
                            MasterConnectionString.Password = Register2;
                        }
                        else
                            MasterConnectionString.IntegratedSecurity = true;
                        using (var SureSyncCnn = new System.Data.SqlClient.SqlConnection(MasterConnectionString.ConnectionString))
                        {
                            SureSyncCnn.Open();
                            // Bracket-quoted names double every ], and string literals double
                            // every '. Example: a name A]B becomes [A]]B], and O'Neil inside
                            // quotes becomes 'O''Neil'.
                            string NameIdentifier = (DatabaseName ?? "").Replace("]", "]]");
                            string NameLiteral = (DatabaseName ?? "").Replace("'", "''");
                            // The log file sits next to the data file: the last four characters of
                            // DatabasePath, the extension, are replaced by _log.ldf, so
                            // C:\Data\Db.mdf gives C:\Data\Db_log.ldf.
                            string LogPath = DatabasePath.Substring(0, DatabasePath.Length - 4) + "_log.ldf";
                            // The data file grows in 50 MB steps; the log starts at 20 MB and
                            // grows by 20%. The database collation is case-insensitive, so columns
                            // that need exact matching are switched to a binary collation further
                            // down.
                            using (var SureSyncCmd = new System.Data.SqlClient.SqlCommand(string.Format(
                                @"CREATE DATABASE [{0}] ON PRIMARY (NAME = '{1}', FILENAME='{2}', FILEGROWTH = 50MB) " +
                                @"LOG ON (NAME = '{1}_Log', FILENAME = '{3}', SIZE = 20, FILEGROWTH = 20%) " +
                                // SQL Default	Latin1_General_CI_AS	Collation designator: Latin1_General; 
                                //              SQL Sort: CI; Accent: AS; Kana: KS; Width: WS
                                @"COLLATE Latin1_General_CI_AS_KS_WS ",
                                NameIdentifier, NameLiteral, DatabasePath.Replace("'", "''"),
                                LogPath.Replace("'", "''")), SureSyncCnn))
                            {
                                SureSyncCmd.ExecuteNonQuery();
                            }
                            // AUTO_CLOSE and AUTO_SHRINK are turned off; WITH ROLLBACK AFTER 30
                            // SECONDS lets each ALTER wait up to 30 seconds for other sessions
                            // before their transactions are rolled back.
                            using (var SureSyncCmd = new System.Data.SqlClient.SqlCommand(string.Format(
                                @"ALTER DATABASE [{0}] " +
                                @"SET AUTO_CLOSE OFF WITH ROLLBACK AFTER 30 SECONDS", NameIdentifier), SureSyncCnn))
                            {
                                SureSyncCmd.ExecuteNonQuery();
                            }
                            using (var SureSyncCmd = new System.Data.SqlClient.SqlCommand(string.Format(
                                @"ALTER DATABASE [{0}] " +
                                @"SET AUTO_SHRINK OFF WITH ROLLBACK AFTER 30 SECONDS", NameIdentifier), SureSyncCnn))
                            {
                                SureSyncCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // Ensure this generally empty database does not contain user tables...
                        using (var SureSyncCnn = new System.Data.SqlClient.SqlConnection(DBProviderConnectionString))
                        {
                            // Only tables of type U whose names don't begin with sys are counted,
                            // so an existing but empty database is accepted and one with any user
                            // table is rejected with an SPIException.
                            SureSyncCnn.Open();
                            using (var SureSyncCmd = new System.Data.SqlClient.SqlCommand(
                                @"select count(*) from sys.Tables where type='U' and name not like 'sys%'", SureSyncCnn))
                            {
                                if (Convert.ToInt32(SureSyncCmd.ExecuteScalar()) > 0)
                                {
                                    throw new SPIException(SPIBaseSource.cSPI, null, 0,
                                        string.Format("The database ({0}, {1}) contains user tables and cannot be used. ", SQLInstanceName, DatabaseName),
                                SPIBase.EventSeverity.seError, SPIBase.EventCategory.ecUserInterface);
                                }
                            }
                        }
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables and schema for connection: " +
                            DisplayableConnectionString(DBProviderConnectionString));
                    // Initialize(true) runs the context's database initializer even if it already
                    // ran for this context type in the process.
                    EntitiesContext.Database.Initialize(true);


                    using (var SureSyncCnn = new System.Data.SqlClient.SqlConnection(DBProviderConnectionString))
                    {
                        // CreateDatabaseScript produces the CREATE statements for every table in
                        // the storage model; it runs as one command on a plain SqlConnection, and
                        // any error from it reaches the outer catch and is rethrown.
                        var DBScript = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)EntitiesContext).ObjectContext.CreateDatabaseScript();
                        SureSyncCnn.Open();
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables:" + Environment.NewLine + DBScript);
                        using (var SureSyncCmd = new System.Data.SqlClient.SqlCommand(DBScript, SureSyncCnn))
                        {
                            SureSyncCmd.ExecuteNonQuery();
                        }
                    }

                    // Correct case insensitive pk's on these files
                    ExecuteSqlCommand(EntitiesContext, "ALTER TABLE FileActions ALTER COLUMN [FileName] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL ");

                    // Latin1_General_BIN2 compares by code point, so values differing only in case
                    // or accents become distinct; the QueuedScans path columns below get the same
                    // collation.
                    ExecuteSqlCommand(EntitiesContext, "ALTER TABLE FileActions ALTER COLUMN [FileNameKey] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL ");
                    ExecuteSqlCommand(EntitiesContext, "ALTER TABLE QueuedScans ALTER COLUMN [RelativeScanPathKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL ");
                    ExecuteSqlCommand(EntitiesContext, "ALTER TABLE QueuedScans ALTER COLUMN [RelativeScanPath] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL ");

                    // DBInitializeSS.sql is read from the application folder and run through
                    // ExecuteSQLScript, whose per-batch errors are logged rather than thrown; a
                    // missing file does throw from File.ReadAllText.
                    string strSQL = File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "DBInitializeSS.sql");
                    ExecuteSQLScript(strSQL, EntitiesContext);

                    // Seeding runs only after tables and scripts exist; CreateDefaultPriorities
                    // also needs SPI_Controls for ControlNumIncrement. CreateDefaultArchiveRules
                    // swallows its own errors, while the other two let them propagate.
                    CreateDesktopFoldersTable();
                    CreateDefaultPriorities();
                    CreateDefaultArchiveRules();
                }

                // These writes run after the wrapper is disposed but before the finally clears
                // DBProviderConnectionString, each through its own context; DBVersion receives
                // CurrentDbVersion, which ValidateDB compares on the next open.
                ControlValueSet("DBVersion", CurrentDbVersion);
                ControlValueSet("DatabaseGuid", System.Guid.NewGuid());

                ControlValueSet("ProductName", SPIBaseSource.cSPI.ProductName);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // We did not really want to relocate the program to this
                // connection string, but it was the only way to complete the
                // open operation or force the create operation.   We can
                // restore it to an empty connection string now....
                DBProviderConnectionString = "";
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Returns the results of a SQL Query.
        /// </summary>
        /// <param name="EntitiesContext"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<T> SqlQuery<T>(SureSyncEntities EntitiesContext, string sql, params object[] parameters)
        {
            // The raw query runs through EntityHelper with the current DBProviderConnectionString
            // and its rows come back as a List<T>; ValidateDB uses it with int to read a single
            // COUNT(*).
            return EntityHelper.SqlQuery<T>(EntitiesContext, sql, DBProviderConnectionString, parameters);
        }
    }
}
