/*
 * Runs the hub's private SQL script runner with no database server. An EF interceptor makes the
 * store connection report itself open and records each non-query command text instead of sending
 * it. The script is run inside an ambient transaction through a real context, and the recorded
 * texts are compared with the batches the script should split into.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure.Interception;
using System.Reflection;
using System.Threading.Tasks;
using System.Transactions;
using LandaRia;
using MFTDbHubLib;
using Xunit;
using C = System.Data.Entity.Infrastructure.Interception.DbConnectionInterceptionContext;

/// <summary>
/// Interceptors are registered for the whole process, so this class shares a collection with the
/// other hub tests to keep them from running at the same time.
/// </summary>
[Collection("MFTDbHub")]
public class ScriptRunnerTests
{
    /// <summary>With no server here: the connection only seems to open, and each command EF would send is recorded, not sent.</summary>
    class Recorder : DbCommandInterceptor, IDbConnectionInterceptor
    {
        /// <summary>
        /// Holds each non-query command text, in the order EF issued them.
        /// </summary>
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// Holds only the connections this interceptor has marked open, so StateGetting leaves
        /// every other connection alone.
        /// </summary>
        readonly HashSet<DbConnection> Opened = new HashSet<DbConnection>();
        /// <summary>
        /// Setting Result in the interception context stops EF from executing the command and
        /// reports zero affected rows.
        /// </summary>
        public override void NonQueryExecuting(DbCommand c, DbCommandInterceptionContext<int> i) { Sent.Add(c.CommandText); i.Result = 0; }
        public void Opening(DbConnection c, C i)
        {
            // Suppressing the open skips the provider's real connect. The protected OnStateChange
            // is then raised by reflection, so anything listening to StateChange sees Closed turn
            // into Open.
            i.SuppressExecution();
            Opened.Add(c);
            typeof(DbConnection).GetMethod("OnStateChange", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open) });
        }
        /// <summary>
        /// Without this, State would still read Closed after the suppressed open.
        /// </summary>
        public void StateGetting(DbConnection c, DbConnectionInterceptionContext<ConnectionState> i) { if (Opened.Contains(c)) i.Result = ConnectionState.Open; }
        /// <summary>
        /// There is no real connection to enlist in the ambient transaction, so enlisting is
        /// skipped.
        /// </summary>
        public void EnlistingTransaction(DbConnection c, EnlistTransactionInterceptionContext i) => i.SuppressExecution();
        void IDbConnectionInterceptor.Opened(DbConnection c, C i) { }
        public void StateGot(DbConnection c, DbConnectionInterceptionContext<ConnectionState> i) { }
        public void EnlistedTransaction(DbConnection c, EnlistTransactionInterceptionContext i) { }
        public void BeginningTransaction(DbConnection c, BeginTransactionInterceptionContext i) { }
        public void BeganTransaction(DbConnection c, BeginTransactionInterceptionContext i) { }
        public void Closing(DbConnection c, C i) { }
        public void Closed(DbConnection c, C i) { }
        public void Disposing(DbConnection c, C i) { }
        public void Disposed(DbConnection c, C i) { }
        public void ConnectionStringGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ConnectionStringGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ConnectionStringSetting(DbConnection c, DbConnectionPropertyInterceptionContext<string> i) { }
        public void ConnectionStringSet(DbConnection c, DbConnectionPropertyInterceptionContext<string> i) { }
        public void ConnectionTimeoutGetting(DbConnection c, DbConnectionInterceptionContext<int> i) { }
        public void ConnectionTimeoutGot(DbConnection c, DbConnectionInterceptionContext<int> i) { }
        public void DatabaseGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DatabaseGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DataSourceGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DataSourceGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ServerVersionGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ServerVersionGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
    }

    [Fact]
    public async Task ScriptRunsAsBatchesSplitOnGoWithCommentsDropped()
    {
        var hub = new MFTDbHub(new SPIBase("MFTDbHubLibTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false), null);
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=MFTHub;Integrated Security=true"
        };
        // Traced against the expected result: whole-line comments and the block comment drop out,
        // and the trailing comment after CREATE is cut, leaving its space. The tab-indented GO
        // still ends a batch, and the lines of one batch are joined by single spaces with a space
        // in front, so INSERT A and VALUES (1) become " INSERT A VALUES (1)". The blank line adds
        // nothing.
        string script = string.Join(Environment.NewLine, "-- header", "CREATE TABLE A (X int) -- note", "\tGO", "/* block */", "INSERT A", "VALUES (1)", "GO", "", "UPDATE A SET X = 2");
        var rec = new Recorder();
        // Removed in finally, because an interceptor left registered would capture commands from
        // every later test in the process.
        DbInterception.Add(rec);
        try
        {
            // An ambient transaction keeps EF from beginning its own on the unopened connection; the
            // retrying strategy refuses one, so it is suspended through the code's own switch.
            WelreRix.MELRADEXEntityConfiguration.SuspendExecutionStrategy = true;
            // Async flow is enabled so the ambient transaction carries across the awaits inside
            // the runner.
            using (new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            using (var ctx = new MftEntities(csb.ConnectionString))
            {
                var run = typeof(MFTDbHub).GetMethod("ExecuteSQLScriptAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                // The private method's returned Task is awaited, so an exception from the runner
                // fails the test instead of being lost.
                await (Task)run.Invoke(hub, new object[] { script, ctx });
            }
        }
        finally
        {
            DbInterception.Remove(rec);
        }
        // Three batches arrive in script order, each as one command.
        Assert.Equal(new[] { " CREATE TABLE A (X int) ", " INSERT A VALUES (1)", " UPDATE A SET X = 2" }, rec.Sent);
    }
}
