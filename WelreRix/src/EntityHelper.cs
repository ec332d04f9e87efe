using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LandaRia;

namespace WelreRix {
    /// <summary>
    /// Runs the database libraries' LINQ queries, saves and raw SQL on their EF6 contexts. Retries
    /// come from the configured execution strategy (SPIDBExecutionStrategy); failures are traced
    /// with the caller's trace info and the connection, and then rethrown unchanged.
    /// </summary>
    public static class EntityHelper {
        private const string ModuleName = "EntityHelper";

        /// <summary>
        /// Time of the last commit failure seen by the execution strategy, per managed thread id.
        /// </summary>
        public static Dictionary<int, DateTime> s_TransactionCommitErrors = new Dictionary<int, DateTime>();

        /// <summary>
        /// Called by the execution strategy with the error text when the server reports a severe
        /// error; the host sets it (e.g. to restart its service).
        /// </summary>
        public static Action<string> SevereDBErrorCallback;

        /// <summary>
        /// Shares the caller's SPIBase with this assembly.
        /// </summary>
        public static void SetSPICommon(SPIBase clsSPI) {
            SPIBaseSource.cSPI = clsSPI;
        }

        /// <summary>
        /// Turns off transparent network IP resolution where the runtime has the setting; Mono's
        /// SqlConnectionStringBuilder throws NotImplementedException for it, and the rest of the
        /// connection string still serves there.
        /// </summary>
        public static void DisableTransparentNetworkIPResolution(SqlConnectionStringBuilder Builder) {
            try {
                Builder.TransparentNetworkIPResolution = false;
            }
            catch (NotImplementedException) {
            }
        }

        /// <summary>
        /// The first SqlException in the exception's inner chain (aggregates included), or null.
        /// </summary>
        public static SqlException FindSQLException(Exception exception) {
            while (exception != null) {
                if (exception is SqlException sqlException) {
                    return sqlException;
                }
                if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0) {
                    exception = aggregate.InnerExceptions[0];
                }
                else {
                    exception = exception.InnerException;
                }
            }
            return null;
        }

        public static T ExecuteLinqQuery<T>(Func<T> query, string TraceInfo = "") {
            int iTrace = 0;
            try {
                iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteLinqQuery");
                return query();
            }
            catch (Exception ex) {
                SPIBaseSource.SPI_AssertErrAttach(ex, TraceInfo, "");
                throw;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(iTrace);
            }
        }

        public static async Task<T> ExecuteLinqQueryAsync<T>(Func<Task<T>> query, string TraceInfo = "") {
            try {
                return await query();
            }
            catch (Exception ex) {
                SPIBaseSource.SPI_AssertErrAttach(ex, TraceInfo, "");
                throw;
            }
        }

        public static int SaveChanges(DbContext EntitiesContext, string DBProviderConnectionString, string TraceInfo) {
            int iTrace = 0;
            try {
                iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SaveChanges");
                ClearCommitError();
                return EntitiesContext.SaveChanges();
            }
            catch (Exception ex) {
                ReportFailure(ex, "SaveChanges", DBProviderConnectionString, TraceInfo);
                throw;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(iTrace);
            }
        }

        public static async Task<int> SaveChangesAsync(DbContext EntitiesContext, string DBProviderConnectionString, string TraceInfo) {
            try {
                ClearCommitError();
                return await EntitiesContext.SaveChangesAsync();
            }
            catch (Exception ex) {
                ReportFailure(ex, "SaveChangesAsync", DBProviderConnectionString, TraceInfo);
                throw;
            }
        }

        public static int ExecuteSqlCommand(DbContext EntitiesContext, string sql, string DBProviderConnectionString, string TraceInfo, params object[] parameters) {
            int iTrace = 0;
            try {
                iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteSqlCommand");
                ClearCommitError();
                return EntitiesContext.Database.ExecuteSqlCommand(sql, parameters);
            }
            catch (Exception ex) {
                ReportFailure(ex, "ExecuteSqlCommand: " + sql, DBProviderConnectionString, TraceInfo);
                throw;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(iTrace);
            }
        }

        public static async Task<int> ExecuteSqlCommandAsync(DbContext EntitiesContext, string sql, string DBProviderConnectionString, string TraceInfo, params object[] parameters) {
            try {
                ClearCommitError();
                return await EntitiesContext.Database.ExecuteSqlCommandAsync(sql, parameters);
            }
            catch (Exception ex) {
                ReportFailure(ex, "ExecuteSqlCommandAsync: " + sql, DBProviderConnectionString, TraceInfo);
                throw;
            }
        }

        public static List<T> SqlQuery<T>(DbContext EntitiesContext, string sql, string DBProviderConnectionString, params object[] parameters) {
            int iTrace = 0;
            try {
                iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SqlQuery");
                return EntitiesContext.Database.SqlQuery<T>(sql, parameters).ToList();
            }
            catch (Exception ex) {
                ReportFailure(ex, "SqlQuery: " + sql, DBProviderConnectionString, "");
                throw;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(iTrace);
            }
        }

        public static async Task<List<T>> SqlQueryAsync<T>(DbContext EntitiesContext, string sql, string DBProviderConnectionString, params object[] parameters) {
            try {
                return await EntitiesContext.Database.SqlQuery<T>(sql, parameters).ToListAsync();
            }
            catch (Exception ex) {
                ReportFailure(ex, "SqlQueryAsync: " + sql, DBProviderConnectionString, "");
                throw;
            }
        }

        private static void ClearCommitError() {
            lock (s_TransactionCommitErrors) {
                s_TransactionCommitErrors.Remove(Thread.CurrentThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Traces the failure; when the execution strategy recorded a commit failure on this thread,
        /// says so, as the changes may have reached the database.
        /// </summary>
        private static void ReportFailure(Exception ex, string Action, string DBProviderConnectionString, string TraceInfo) {
            DateTime dtCommitError;
            bool bCommitError;
            lock (s_TransactionCommitErrors) {
                bCommitError = s_TransactionCommitErrors.TryGetValue(Thread.CurrentThread.ManagedThreadId, out dtCommitError);
            }
            string sDesc = Action + Environment.NewLine + TraceInfo;
            try {
                var csb = new SqlConnectionStringBuilder(DBProviderConnectionString ?? "");
                sDesc += Environment.NewLine + string.Format("Server={0}, Database={1}", csb.DataSource, csb.InitialCatalog);
            }
            catch (Exception) {
            }
            if (bCommitError) {
                sDesc += Environment.NewLine + string.Format("Transaction commit failed at {0:u}", dtCommitError);
            }
            SPIBaseSource.SPI_AssertErrAttach(ex, sDesc, "");
        }
    }
}
