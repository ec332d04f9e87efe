/*
 * Checks an execution strategy's retry decision by subclassing it to expose ShouldRetryOn and
 * feeding it SqlExceptions built through reflection, wrapped in entity-framework exceptions. Two
 * tests also touch static state on EntityHelper: a dictionary of commit errors keyed by thread id,
 * locked around each access, and a severe-error callback that is cleared afterwards.
 */
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelreRix;
using Xunit;

public class RetryStrategyTests
{
    /// <summary>
    /// Exists only to make the protected ShouldRetryOn callable from tests.
    /// </summary>
    class Strategy : SPIDBExecutionStrategy
    {
        public bool Retries(Exception ex) => ShouldRetryOn(ex);
    }

    /// <summary>A SqlException carrying one error of the given number and class (built as the provider does).</summary>
    static SqlException SqlEx(int number, byte errorClass, string message = "error")
    {
        // Takes the non-public constructor with the most parameters and fills it by parameter
        // name; other strings get the message, other value types their default, reference types
        // null.
        var ctor = typeof(SqlError).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).OrderByDescending(c => c.GetParameters().Length).First();
        var args = ctor.GetParameters().Select(p =>
            p.Name == "infoNumber" ? (object)number :
            p.Name == "errorClass" ? errorClass :
            p.Name == "errorState" ? (byte)1 :
            p.ParameterType == typeof(string) ? message :
            p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
        var error = (SqlError)ctor.Invoke(args);
        // Neither the collection nor the exception has a public constructor, so both are built
        // through non-public members.
        var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
        typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(errors, new object[] { error });
        var create = typeof(SqlException).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == "CreateException" && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(string));
        return (SqlException)create.Invoke(null, new object[] { errors, "" });
    }

    [Theory]
    [InlineData(1205, true)]   // deadlock victim
    [InlineData(547, false)]   // constraint violation
    [InlineData(50000, true, "The wait operation timed out.")]
    public void RetriesOnlyDeadlocksAndTimeouts(int number, bool expected, string message = "error")
    {
        Assert.Equal(expected, new Strategy().Retries(new EntityCommandExecutionException("x", SqlEx(number, 13, message))));
    }

    [Fact]
    public void ExceptionWithoutSqlErrorIsNotRetried()
    {
        Assert.False(new Strategy().Retries(new InvalidOperationException("x", new TimeoutException())));
    }

    [Fact]
    public void CommitFailureIsRecordedForTheThread()
    {
        int id = Thread.CurrentThread.ManagedThreadId;
        // Clearing this thread's entry first keeps a leftover from an earlier test from passing
        // the assertion.
        lock (EntityHelper.s_TransactionCommitErrors) EntityHelper.s_TransactionCommitErrors.Remove(id);
        // The return value is ignored; only the recorded entry is checked.
        new Strategy().Retries(new CommitFailedException("x", SqlEx(-2, 11)));
        lock (EntityHelper.s_TransactionCommitErrors) Assert.True(EntityHelper.s_TransactionCommitErrors.ContainsKey(id));
    }

    [Fact]
    public void SevereErrorReachesTheHostsCallback()
    {
        string got = null;
        EntityHelper.SevereDBErrorCallback = m => got = m;
        try
        {
            Assert.False(new Strategy().Retries(new EntityCommandExecutionException("x", SqlEx(4060, 20, "Cannot open database"))));
        }
        finally
        {
            // Reset in finally so the callback cannot leak into other tests.
            EntityHelper.SevereDBErrorCallback = null;
        }
        Assert.Contains("Cannot open database", got);
    }

    [Fact]
    public void FindSQLExceptionLooksThroughInnerAndAggregateExceptions()
    {
        var sql = SqlEx(1205, 13);
        // The SqlException sits as the inner exception of an exception inside the
        // AggregateException.
        Assert.Same(sql, EntityHelper.FindSQLException(new AggregateException(new Exception("outer", sql))));
        Assert.Null(EntityHelper.FindSQLException(new Exception("none")));
    }
}
