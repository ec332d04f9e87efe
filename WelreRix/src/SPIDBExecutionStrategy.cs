/*
 * Decides, for Entity Framework's retrying execution strategy, whether a failed SQL Server
 * operation should run again. ShouldRetryOn pulls a SqlException out of the failure through
 * EntityHelper and records the time of command-execution and commit failures per thread in a
 * shared static dictionary. It then walks every SqlError, building a log text and flagging
 * retryable errors (deadlock 1205, timeout -2, or a timed-out wait) and severe ones. Severe errors
 * go to the event log and to EntityHelper's callback when one is set.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;

namespace WelreRix {
    public class SPIDBExecutionStrategy : DbExecutionStrategy {
        private string ModuleName = "SPIDBExecutionStrategy";

        /// <summary>
        /// The base class uses these limits to cap the number of retries and the delay between
        /// them; the configuration creates this strategy with 5 and 15 seconds.
        /// </summary>
        public SPIDBExecutionStrategy(int maxRetryCount, TimeSpan maxDelay)
         : base(maxRetryCount, maxDelay) {
        }

        public SPIDBExecutionStrategy() {
        }

        /// <summary>
        /// Entered and exited through SPIEnter/SPIExit, so every return path, including the early
        /// false, is traced.
        /// </summary>
        protected override bool ShouldRetryOn(Exception exception) {
            int iTrace = 0;
            try {
                iTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ShouldRetryOn", LandaRia.SPIBase.EnterExitTraceLevels.Normal);

                // Sqlexception 
                SqlException sqlException = EntityHelper.FindSQLException(exception);
                // Failures that carry no SqlException are never retried.
                if (sqlException == null) {
                    return false;
                }

                if (exception is EntityCommandExecutionException || exception is CommitFailedException ) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Saving exception time in s_TransactionCommitErrors", true, true);
                    }
                    // The dictionary is shared across threads, so access is locked; keying by
                    // managed thread id means a later failure on the same thread overwrites the
                    // earlier timestamp.
                    lock (EntityHelper.s_TransactionCommitErrors) {
                        var id = Thread.CurrentThread.ManagedThreadId;
                        if (EntityHelper.s_TransactionCommitErrors.ContainsKey(id)) {
                            EntityHelper.s_TransactionCommitErrors[id] = DateTime.UtcNow;
                        }
                        else {
                            EntityHelper.s_TransactionCommitErrors.Add(id, DateTime.UtcNow);
                        }
                    }
                }
                StringBuilder sb = new StringBuilder(4096);
                bool bSevere = false;
                byte bytState = 0;
                int SqlErrorNumber = 0;
                bool bRetry = false;
                foreach (SqlError sqlError in sqlException.Errors) {
                    if (sb.Length > 0) {
                        sb.Append(Environment.NewLine);
                    }
                    sb.Append("SqlError.State=" + sqlError.State.ToString());
                    if ((bytState == 0) && (sqlError.State != 0)) {
                        bytState = sqlError.State;
                    }
                    if (sqlError.Class != 0) {
                        // Any one error can make the whole failure severe. For example, class 20
                        // or class 14 with number 6005 qualifies, while class 16 with a message
                        // lacking "SHUTDOWN" does not.
                        if (sqlError.Class >= 20 || (sqlError.Class == 14 && sqlError.Number == 6005) || ((sqlError.Message ?? "").Contains("SHUTDOWN"))) {
                            bSevere = true;
                        }
                        sb.Append(", Severity/Class=" + sqlError.Class.ToString());
                    }
                    if (sqlError.LineNumber > 0) {
                        sb.Append(", LineNumber=" + sqlError.LineNumber.ToString());
                    }
                    // Only errors with a nonzero number are tested for retry. A single match among
                    // all the errors is enough to return true.
                    if (sqlError.Number != 0) {
                        sb.Append(", SqlError.Number=" + sqlError.Number.ToString());
                        if (SqlErrorNumber == 0) {
                            SqlErrorNumber = sqlError.Number;
                        }
                        // catch these SqlError numbers for retry
                        if ((sqlError.Number == 1205 || sqlError.Number == -2 || sqlException.Message.Contains("wait operation timed out"))) {
                            bRetry = true;
                        }                        
                    }
                    if ((sqlError.Procedure ?? string.Empty).Length > 0) {
                        sb.Append(", Procedure=" + sqlError.Procedure);
                    }
                    if ((sqlError.Server ?? string.Empty).Length > 0) {
                        sb.Append(", Server=" + sqlError.Server);
                    }
                    if (!string.IsNullOrEmpty(sqlError.Message)) {
                        sb.Append(Environment.NewLine);
                        sb.Append(sqlError.Message);
                    }
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ShouldRetryOn={0}", bRetry ) + Environment.NewLine + sb.ToString() + Environment.NewLine +
                         LandaRia.SPIException.SPI_ExceptionMessage(exception), true, true);
                }

                // Severity does not change the return value. It only triggers the event-log entry
                // and the callback, and only when a callback is registered.
                if (bSevere && EntityHelper.SevereDBErrorCallback != null) {
                    sb.Insert(0, "Unable to access the database." + Environment.NewLine);
                    sb.Append(LandaRia.SPIException.SPI_ExceptionMessage(sqlException));
                    using (var melradexBaseW = new SPIStdBaseWLib.SPIBaseW(SPIBaseSource.cSPI)) {
                        melradexBaseW.SPI_LogEvent(sb.ToString(), EventLogEntryType.Error, 0);
                    }
                    EntityHelper.SevereDBErrorCallback(sb.ToString());
                }

                return bRetry;
            }
            catch (Exception ex) {
                // If classifying the error throws, that error is reported and the original failure
                // is treated as not retryable, so it propagates instead of being retried.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                return false;
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(iTrace);
            }
        }
    }

}
