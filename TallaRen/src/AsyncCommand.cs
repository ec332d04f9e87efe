/*
 * Tracks outstanding command requests so that a synchronous caller can block until a reply that
 * arrives on another thread completes it. StartingCommand registers the caller's CommandRequest in
 * a static list. The reply path calls SignalCompetion with the matching RequestId, which copies
 * the results into that same request object and sets CompletionEvent. AbortCommands instead fails
 * the pending commands of a lost connector by setting Ex and the event. Replies split into several
 * segments are buffered until every segment has arrived, then merged. The shared list is only
 * touched under one lock, and Dispose takes each command back out of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalmeDor;
using BraleLix;
using LandaRia;
using System.Threading;

namespace TallaRen
{
    /// <summary>
    /// One instance per in-flight request; the waiter owns it and disposes it after the wait to
    /// unregister it.
    /// </summary>
    internal class AsyncCommand : IDisposable
    {
        /// <summary>
        /// Manual reset and initially unsignaled, so once SignalCompetion or AbortCommands sets it,
        /// every later wait returns at once.
        /// </summary>
        internal ManualResetEvent CompletionEvent = new ManualResetEvent(false);

        /// <summary>
        /// In the shown code only AbortCommands assigns this, so a waiter finding it non-null knows
        /// the command was forced to finish rather than answered.
        /// </summary>
        internal SPIException Ex { get; set; }

        /// <summary>
        /// Shared by all instances; an entry stays here until its owner calls Dispose, even after
        /// it has been signaled.
        /// </summary>
        private static List<AsyncCommand> m_ActiveCommands = new List<AsyncCommand>();
        private static object m_LockActiveCommands = new object();

        #region Async Commands
        /// <summary>Start of Command.  Synchronous command should call this method first with already configured Command structure, wait on CompletionEvent signalled by caller, get back Ex, catch completion and abort.</summary>
        /// <param name="Command">Configured command from caller</param>
        internal static AsyncCommand StartingCommand(CommandRequest Command)
        {
            AsyncCommand Starting = null;

            lock (m_LockActiveCommands)
            {
                // An empty id could not be matched to a reply, so a fresh one is assigned; the
                // caller sees it because Command is the same object that gets stored.
                if (Command.RequestId == Guid.Empty)
                {
                    Command.RequestId = Guid.NewGuid();
                }
                Starting = new AsyncCommand();
                // The caller's own request object is kept, so values written into it by
                // SignalCompetion are visible to the caller without copying back.
                Starting.CommandResponse = Command;
                m_ActiveCommands.Add(Starting);
            }
            return Starting;
        }


        private CommandRequest CommandResponse;
        /// <summary>
        /// Keyed by segment number, so Values enumerate in segment order regardless of arrival
        /// order.
        /// </summary>
        private SortedList<short, CommandRequest> ReplyCommands;

        internal static void SignalCompetion(CommandRequest Command)
        {
            lock (m_LockActiveCommands)
            {
                foreach (AsyncCommand ac in m_ActiveCommands)
                {
                    if (ac.CommandResponse.RequestId == Command.RequestId)
                    {
                        // Error data is only overwritten when the reply carries some, so earlier
                        // error data on the request is kept.
                        if (Command.ExData != null)
                        {
                            ac.CommandResponse.ExData = Command.ExData;
                        }

                        // These fields are copied on every segment, so the values from the last
                        // segment to arrive are the ones left.
                        ac.CommandResponse.DBGuid = Command.DBGuid;
                        ac.CommandResponse.FileVerisons = Command.FileVerisons;
                        ac.CommandResponse.Flags = Command.Flags;
                        ac.CommandResponse.JobId = Command.JobId;
                        ac.CommandResponse.PermissionsGranted = Command.PermissionsGranted;
                        ac.CommandResponse.RelationId = Command.RelationId;
                        ac.CommandResponse.ScheduleId = Command.ScheduleId;
                        ac.CommandResponse.FileName = Command.FileName;
                        ac.CommandResponse.FolderId = Command.FolderId;
                        ac.CommandResponse.NodeId = Command.NodeId;
                        ac.CommandResponse.RangeStart = Command.RangeStart;
                        ac.CommandResponse.RangeCount = Command.RangeCount;
                        ac.CommandResponse.NumSystemUnresolvedAlerts = Command.NumSystemUnresolvedAlerts;
                        if (Command.StatusAlertQuery != null)
                        {
                            ac.CommandResponse.StatusAlertQuery = Command.StatusAlertQuery;
                        }
                        // Process left and right log messages for multi-part messages.
                        if (Command.ExData == null)
                        {
                            // && binds before ||, so buffering happens when the multi-part flag is
                            // set on a type other than the two ComToConnector types, or whenever
                            // NumberOfSegments exceeds 1 for any type.
                            if ((Command.Flags & CommandRequest.CommandFlags.MultiPartMessage) != 0 // There are more messages after the messages contained within this packet
                                && ac.CommandResponse.CommandType != CommandRequest.CommandTypes.NewWorldOrder_ComToConnector
                                && ac.CommandResponse.CommandType != CommandRequest.CommandTypes.ComToConnector
                                || Command.NumberOfSegments > 1) // Multiple segments can be part of the same command, log messages only go in the first segment on the last packet when @NumberOfSegments > 1.
                            {
                                if (ac.ReplyCommands == null)
                                {
                                    ac.ReplyCommands = new SortedList<short, CommandRequest>();
                                }
                                // Unnumbered segments get keys in arrival order: three segments
                                // sent with SegmentNumber 0 become keys 1, 2 and 3; a repeated key
                                // makes SortedList.Add throw ArgumentException.
                                if (Command.SegmentNumber == 0)
                                {
                                    Command.SegmentNumber = (short)(ac.ReplyCommands.Count + 1);
                                }
                                ac.ReplyCommands.Add(Command.SegmentNumber, Command);
                                // Returning without setting the event leaves the caller waiting;
                                // with NumberOfSegments 3, the second segment leaves Count at 2
                                // and returns here.
                                if (ac.ReplyCommands.Count != Command.NumberOfSegments && Command.ExData == null)
                                {
                                    return;
                                }

                                // Cleared first because CommandResponse still holds the original
                                // request's text, alerts and logs, which would otherwise be merged
                                // in twice.
                                ac.CommandResponse.CommandText = "";
                                ac.CommandResponse.StatusAlerts = null;
                                ac.CommandResponse.LogRecords = null;

                                for (int iCmd = 0; iCmd < ac.ReplyCommands.Count; iCmd++)
                                {
                                    if (ac.ReplyCommands.Values.ElementAtOrDefault(iCmd).StatusAlerts != null)
                                    {
                                        if (ac.CommandResponse.StatusAlerts == null)
                                        {
                                            ac.CommandResponse.StatusAlerts = new List<StatusAlert>();
                                        }
                                        ac.CommandResponse.StatusAlerts.AddRange(ac.ReplyCommands.Values.ElementAtOrDefault(iCmd).StatusAlerts);
                                    }
                                    if (ac.ReplyCommands.Values.ElementAtOrDefault(iCmd).LogRecords != null)
                                    {
                                        // LogRecords is an array, so each segment's records are
                                        // appended by copying the accumulated and new records into
                                        // a list and converting back.
                                        List<LogRecord> logs = new List<LogRecord>();
                                        if (ac.CommandResponse.LogRecords != null)
                                        {
                                            logs.AddRange(ac.CommandResponse.LogRecords);
                                        }
                                        logs.AddRange(ac.ReplyCommands.Values.ElementAtOrDefault(iCmd).LogRecords);
                                        ac.CommandResponse.LogRecords = logs.ToArray();
                                    }
                                    // Segment texts are joined with no separator, in
                                    // segment-number order.
                                    ac.CommandResponse.CommandText += ac.ReplyCommands.Values.ElementAtOrDefault(iCmd).CommandText;
                                }
                                // Remove multi-part flag, so if later checked for further multi-part serialization validation, it will know the message is single-part now.
                                if (ac.CommandResponse.CommandType != CommandRequest.CommandTypes.NewWorldOrder_ComToConnector
                                    && ac.CommandResponse.CommandType != CommandRequest.CommandTypes.ComToConnector)
                                {
                                    ac.CommandResponse.Flags &= ~CommandRequest.CommandFlags.MultiPartMessage;
                                }
                                ac.CompletionEvent.Set();
                                return;
                            }
                        }
                        // Reached for single-part replies and for any reply carrying ExData; text,
                        // alerts and logs are replaced outright, including with null.
                        ac.CommandResponse.CommandText = Command.CommandText;
                        ac.CommandResponse.StatusAlerts = Command.StatusAlerts;
                        ac.CommandResponse.LogRecords = Command.LogRecords;
                        ac.CompletionEvent.Set();
                        return;
                    }
                }
                // Only reached when no registered entry has this RequestId, for example a reply
                // arriving after Dispose removed it; nothing is signaled.
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Failed to find RequestId={0} to provide command completion status. ", Command.RequestId) + "\r\n" + Command.ToString());
            }
        }

        internal static void AbortCommands(SPIConnector Connector)
        {
            lock (m_LockActiveCommands)
            {
                // Entries are not removed here; each stays listed until its waiter disposes it.
                for (int iAC = m_ActiveCommands.Count - 1; iAC >= 0; iAC--)
                {
                    AsyncCommand ac = m_ActiveCommands[iAC];
                    if (ac.CommandResponse.ComServiceId == Connector.ComServerGuid)
                    {
                        // WaitOne(0) polls without blocking, so commands already completed or
                        // already holding error data are left untouched.
                        if (ac.CommandResponse.ExData == null
                            && ac.CompletionEvent.WaitOne(0) == false)
                        {
                            ac.Ex = new SPIException(SPIBaseSource.cSPI, false, null, 0, String.Format("Aborting command due to loss of connection to service on {0}. ", Connector.DisplayTraceName), SPIBase.EventSeverity.Critical, SPIBase.EventCategory.RemoteConnectionFailure, "");
                            ac.CompletionEvent.Set();
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Forced completion of RequestId={0} due to connection loss. ", ac.CommandResponse.RequestId) + "\r\n" + ac.CommandResponse.ToString());
                        }
                    }
                }
            }
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (m_LockActiveCommands)
                    {
                        foreach (AsyncCommand ac in m_ActiveCommands)
                        {
                            // The search matches by RequestId, but the instance removed is this
                            // one.
                            if (ac.CommandResponse.RequestId == CommandResponse.RequestId)
                            {
                                m_ActiveCommands.Remove(this);
                                // Stopping right after Remove matters, because continuing a
                                // foreach over a modified List throws InvalidOperationException.
                                break;
                            }
                        }
                    }
                    if (CompletionEvent != null)
                    {
                        // Any thread still waiting on or setting this event after this point would
                        // hit a disposed or null object, so Dispose belongs after the wait
                        // returns.
                        CompletionEvent.Dispose();
                        CompletionEvent = null;
                    }
                    CommandResponse = null;
                }
            }
            // Set outside the disposing check, so a second Dispose call does nothing.
            disposedValue = true;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
