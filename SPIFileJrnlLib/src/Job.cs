/*
 * Keeps one job's monitored roots, turns change journal records into monitor events for them and
 * answers the job's requests. QueueRequest changes the root table according to the request type
 * and then sends one response carrying any exception, except for QueryJournal, which sends its own
 * answer. Volumes call the public JournalRecord for each record; it picks the job's unpaused roots
 * on that volume, and the private JournalRecord filters by path and rules before sending a
 * one-event block. Answers other than lock lists go over the service bus when the latest request
 * asked for that, otherwise over the saved callback connection, and are dropped when neither
 * exists. m_Roots is the lock for the root table, the block number and the event count.
 */
using ChangeJournal;
using JalmeDor;
using LandaRia;
using MELRADEXServiceBusLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using ZalveDor;

using static SPIBaseSource;

namespace SPIFileJrnlLib
{
    /// <summary>
    /// A job's journal work: its monitored roots, the monitor events found for them and the
    /// answers to its requests, sent back over the service bus or the requester's callback.
    /// </summary>
    internal class Job : IDisposable
    {
        /// <summary>A monitored root of the job.</summary>
        private class MonitorRoot
        {
            /// <summary>
            /// Clone of the latest StartMonitor request for the root; its RelationId, RootIndex,
            /// VolumeId and Rules shape every event for it.
            /// </summary>
            internal RequestMonitor Request;
            /// <summary>
            /// Local form of the root path with trailing slashes trimmed, so the prefix test in
            /// JournalRecord can append exactly one separator.
            /// </summary>
            internal String LocalRootPath;
            internal Volume Volume;
            /// <summary>
            /// Set for every root by PauseJournal; cleared again by StartMonitor or ReadJournal on
            /// that root.
            /// </summary>
            internal Boolean Paused;
        }

        private readonly Dictionary<String, MonitorRoot> m_Roots = new Dictionary<String, MonitorRoot>();   // Monitored roots by RootKey.
        private OperationContext m_CallbackContext;                             // Requester's callback connection.
        private Boolean m_ViaServiceBus;                                        // Requester shares this process.
        private Guid m_ComServiceId;                                            // Requester's service id.
        /// <summary>
        /// Starts at 0 and is taken and increased under the m_Roots lock, so concurrent events get
        /// distinct, increasing numbers.
        /// </summary>
        private Int64 m_BlockNumber;                                            // Number of the next monitor events block.
        private Int32 m_NumRecsReturned;                                        // Events returned to the requester.
        /// <summary>
        /// UTC creation time of the job, reported by GetStatistics.
        /// </summary>
        private DateTime m_JobStart = DateTime.UtcNow;

        internal Job(Guid JobId, Guid JobKey, Guid ComServiceId, String JobDisplayId, String RequesterMachine)
        {
            this.JobId = JobId;
            this.JobKey = JobKey;
            this.JobDisplayId = JobDisplayId;
            this.RequesterMachine = RequesterMachine;
            // Default until a request with a non-empty ComServiceId replaces it.
            m_ComServiceId = ComServiceId;
        }

        internal Guid JobId { get; }
        internal Guid JobKey { get; }
        internal String JobDisplayId { get; }
        internal String RequesterMachine { get; }
        /// <summary>
        /// Set by EndJob and Dispose; once true, the private JournalRecord sends nothing more.
        /// </summary>
        internal Boolean Terminate { get; private set; }
        internal Boolean TraceWasExplicit { get; set; }
        internal Int32 ClientVersion { get; set; }
        internal Int64 ExpectedLockListBlockNumber { get; set; }
        internal SortedList<Int64, LockList> LockListQueue { get; set; }
        internal SPIException LockException { get; set; }

        /// <summary>
        /// Keeps the requester's callback connection for the job's answers.
        /// </summary>
        internal void SaveCallbackConnection(String RequestorMachine, OperationContext Context)
        {
            // A null context keeps the previous connection, so later requests without one still
            // reach the requester.
            if (Context != null)
                m_CallbackContext = Context;
        }

        /// <summary>
        /// Carries out a monitor request and answers it.
        /// </summary>
        internal void QueueRequest(RequestMonitor Request, OperationContext Context)
        {
            Int32 EnterId = 0;
            // Built before the work so the response echoes the request's ids even when the work
            // throws.
            ResponseToRequest Response = new ResponseToRequest() { RequestId = Request.RequestId, JobId = JobId, ComServiceId = Request.ComServiceId,
                RequestType = Request.RequestType, RelationId = Request.RelationId, RootIndex = Request.RootIndex, VolumeId = Request.VolumeId };
            try
            {
                EnterId = cSPI.SPIEnter("Job.QueueRequest", SPIBase.EnterExitTraceLevels.VBMethod);
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                SaveCallbackConnection(Request.RequestorMachine, Context);
                // Taken from each request, so the latest request decides the channel for later
                // events and responses.
                m_ViaServiceBus = Request.ViaServiceBus;
                if (Request.ComServiceId != Guid.Empty)
                    m_ComServiceId = Request.ComServiceId;
                if (Request.ClientVersion != 0)
                    ClientVersion = Request.ClientVersion;

                MonitorRoot Root;
                switch (Request.RequestType)
                {
                    case RequestMonitor.RequestTypes.StartMonitor:
                        lock (m_Roots)
                        {
                            // A repeated StartMonitor for the same RootKey reuses the entry and
                            // its volume, replacing only the stored request and unpausing it.
                            if (!m_Roots.TryGetValue(Request.RootKey, out Root))
                            {
                                Root = new MonitorRoot() { LocalRootPath = UsnJournal.LocalPath(Request.RootPath).TrimEnd('\\', '/') };
                                // The volume is chosen by the first character of the root path,
                                // upper-cased; for c:\Data that is C.
                                Root.Volume = SPIFileJrnl.cFileJrnlService.FindOrCreateVolume(Request.RootPath.Substring(0, 1).ToUpperInvariant());
                                m_Roots.Add(Request.RootKey, Root);
                            }
                            Root.Request = Request.Clone();
                            Root.Paused = false;
                        }
                        // Registration with the volume happens after the lock is released; the
                        // volume adds the job only once, however many roots it has there.
                        Root.Volume.AddRoot(this, Root.LocalRootPath);
                        break;
                    case RequestMonitor.RequestTypes.ReadJournal:
                        lock (m_Roots)
                            m_Roots.TryGetValue(Request.RootKey, out Root);
                        if (Root == null)
                            throw new ApplicationException("Root is not monitored. ");
                        Root.Paused = false;
                        // Replays records from StartUSN through the private JournalRecord for this
                        // root only, so other roots of the job on the same volume get nothing from
                        // the replay.
                        foreach (UsnRecord Record in Root.Volume.Journal.Read(Request.StartUSN, Int32.MaxValue))
                            JournalRecord(Root.Volume, Record, Root);
                        break;
                    case RequestMonitor.RequestTypes.QueryJournal:
                        lock (m_Roots)
                            m_Roots.TryGetValue(Request.RootKey, out Root);
                        // An unmonitored root is allowed here: the volume is found or created from
                        // the root path's drive letter.
                        Volume QueryVolume = Root != null ? Root.Volume : SPIFileJrnl.cFileJrnlService.FindOrCreateVolume(Request.RootPath.Substring(0, 1).ToUpperInvariant());
                        ResponseQueryJournal Query = new ResponseQueryJournal() { RequestId = Request.RequestId, JobId = JobId, ComServiceId = m_ComServiceId,
                            RelationId = Request.RelationId, RootIndex = Request.RootIndex, VolumeId = Request.VolumeId,
                            JournalId = QueryVolume.Journal.JournalId, FirstUSN = QueryVolume.Journal.FirstUsn, MinValidUSN = QueryVolume.Journal.FirstUsn,
                            USNCurrentEnd = QueryVolume.Journal.NextUsn, MaxValidUSN = Int64.MaxValue, MaximumSize = Request.MaxJournalSize };
                        if (m_ViaServiceBus)
                            MELRADEXJrnlBus.QueryMonitor(Query);
                        else if (m_CallbackContext != null)
                            m_CallbackContext.GetCallbackChannel<ISPIFileJrnlCallback>().CallbackQueryJournal(Query);
                        // Returns before SendResponse, so a successful query gets only the
                        // ResponseQueryJournal; the finally still exits the trace scope. If
                        // anything above throws, the catch runs and a ResponseToRequest is sent
                        // instead.
                        return;
                    case RequestMonitor.RequestTypes.PauseJournal:
                        // Pauses every root of the job, whatever the request's RootKey.
                        lock (m_Roots)
                            foreach (MonitorRoot PauseRoot in m_Roots.Values)
                                PauseRoot.Paused = true;
                        break;
                    case RequestMonitor.RequestTypes.StopMonitor:
                    case RequestMonitor.RequestTypes.EndRelation:
                        lock (m_Roots)
                        {
                            // Keys are copied first so entries can be removed while looping.
                            foreach (String Key in m_Roots.Keys.ToList())
                            {
                                RequestMonitor RootRequest = m_Roots[Key].Request;
                                // EndRelation removes all roots of the relation; StopMonitor also
                                // needs the same RootIndex. Example: with roots (R1,0), (R1,1),
                                // (R2,0), StopMonitor for R1/1 leaves two, EndRelation for R1
                                // leaves only (R2,0).
                                if (RootRequest.RelationId == Request.RelationId &&
                                    (Request.RequestType == RequestMonitor.RequestTypes.EndRelation || RootRequest.RootIndex == Request.RootIndex))
                                    m_Roots.Remove(Key);
                            }
                        }
                        break;
                    case RequestMonitor.RequestTypes.EndJob:
                        // Set before disposal is queued, so records arriving in the meantime are
                        // ignored.
                        Terminate = true;
                        SPIFileJrnl.cFileJrnlService.QueueJobDispose(this);
                        break;
                    // Needs no work here; the requester still gets a response.
                    case RequestMonitor.RequestTypes.ResizeJournal:
                        break;
                    default:
                        throw new ApplicationException("Unrecognized Request Type=" + ((Int32)Request.RequestType).ToString());
                }
            }
            catch (Exception taskEx)
            {
                // Any failure, including an unknown type or an unmonitored root, becomes exception
                // data on the response instead of reaching the caller.
                Response.ExData = new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(taskEx));
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
            SendResponse(Response);
        }

        /// <summary>
        /// Takes a change journal record of a volume and sends the monitor event for each root it falls under.
        /// </summary>
        internal void JournalRecord(Volume clsVolume, UsnRecord Record)
        {
            // Roots are copied under the lock and handled after it, so sending events doesn't hold
            // m_Roots.
            MonitorRoot[] Roots;
            lock (m_Roots)
                Roots = m_Roots.Values.Where(r => r.Volume == clsVolume && !r.Paused).ToArray();
            foreach (MonitorRoot Root in Roots)
                JournalRecord(clsVolume, Record, Root);
        }

        private void JournalRecord(Volume clsVolume, UsnRecord Record, MonitorRoot Root)
        {
            // The separator after the root keeps C:\Data from matching C:\DataOld\x.txt; a record
            // for the root folder itself is skipped too.
            if (Terminate || !Record.FullPath.StartsWith(Root.LocalRootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;
            // Example: root C:\Data and record C:\Data\Sub\a.txt give Relative Sub\a.txt, FileName
            // a.txt and Subfolder Sub; a file directly in the root gets an empty Subfolder.
            String Relative = Record.FullPath.Substring(Root.LocalRootPath.Length + 1);
            String FileName = Path.GetFileName(Relative);
            String Subfolder = (Path.GetDirectoryName(Relative) ?? String.Empty).Replace(Path.DirectorySeparatorChar, '\\');
            Int32 RuleIndex = MatchRule(Root.Request.Rules, Subfolder, FileName);
            if (RuleIndex < 0)
                return;

            // Each event goes alone in its own block; JournalEndUSN is the journal's next USN at
            // send time, not when the record was written.
            MonitorEvent Event = new MonitorEvent() { RelationId = Root.Request.RelationId, RootIndex = Root.Request.RootIndex, Subfolder = Subfolder, FileName = FileName,
                RuleIndex = RuleIndex, USN = Record.Usn, NextUSN = Record.Usn + 8, JournalEndUSN = clsVolume.Journal.NextUsn, EventTimestamp = Record.TimeStamp.ToFileTimeUtc(),
                FRN = new JalmeDor.FRN() { FRN1 = Record.FileReferenceNumber }, ParentFRN = new JalmeDor.FRN() { FRN1 = Record.ParentFileReferenceNumber },
                USN_ReasonCode = (SPIEnums.USN_ReasonCodes)Record.Reason, FileIOAttributes = Record.Attributes, VolumeId = Root.Request.VolumeId };
            // File details are read from disk at send time; for a deleted or moved file they stay
            // unset.
            FileInfo Info = new FileInfo(Record.FullPath);
            if (Info.Exists)
            {
                Event.FileSize = Info.Length;
                Event.ModificationDate = Info.LastWriteTimeUtc;
                Event.FileCreationDate = Info.CreationTimeUtc;
            }
            ResponseMonitorEvents Events = new ResponseMonitorEvents() { JobId = JobId, ComServiceId = m_ComServiceId, RequestId = Guid.NewGuid(),
                Events = new MonitorEvent[] { Event }, NumRecsRead = 1, NumRecsReturned = 1 };
            lock (m_Roots)
            {
                Events.BlockNumber = m_BlockNumber++;
                m_NumRecsReturned++;
            }
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(Events.ToString(), true, true);
            if (m_ViaServiceBus)
                MELRADEXJrnlBus.MonitorEvents(Events);
            else if (m_CallbackContext != null)
                m_CallbackContext.GetCallbackChannel<ISPIFileJrnlCallback>().CallbackMonitorEvents(Events);
        }

        /// <summary>
        /// Index of the first rule that takes the file, -1 if none; 0 when the request has no rules.
        /// </summary>
        private static Int32 MatchRule(MonitorRule[] Rules, String Subfolder, String FileName)
        {
            // With no rules every file matches as rule 0.
            if (Rules == null || Rules.Length == 0)
                return 0;
            for (Int32 i = 0; i < Rules.Length; i++)
            {
                MonitorRule Rule = Rules[i];
                // Rules are tried in order; a file below the root is considered only by rules that
                // process subfolders.
                if (Rule.Skip || (Subfolder.Length > 0 && !Rule.ProcessSubfolders))
                    continue;
                // Only excluding subfolder masks are consulted; a matching one skips the whole
                // rule.
                if (Rule.Subfolders != null && Rule.Subfolders.Any(s => s.Exclude && Matches(s.SubfolderMask, Subfolder)))
                    continue;
                // A rule with no file masks takes every file; otherwise a file needs an including
                // mask and no excluding one. Example: include *.txt and exclude temp* takes a.txt
                // but passes temp1.txt on to the next rule.
                if (Rule.FileMasks == null || Rule.FileMasks.Length == 0 ||
                    (Rule.FileMasks.Any(m => !m.Exclude && Matches(m.Mask, FileName)) && !Rule.FileMasks.Any(m => m.Exclude && Matches(m.Mask, FileName))))
                    return i;
            }
            return -1;
        }

        private static Boolean Matches(String Mask, String Name)
        {
            // The mask becomes an anchored, case-insensitive regex: * is any run of characters,
            // backslashes included, ? is one character, the rest is literal, so *.TXT becomes
            // ^.*\.TXT$. A null mask matches everything.
            return Regex.IsMatch(Name, "^" + Regex.Escape(Mask ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        private void SendResponse(ResponseToRequest Response)
        {
            // When neither channel exists the response is dropped.
            if (m_ViaServiceBus)
                MELRADEXJrnlBus.Response(Response);
            else if (m_CallbackContext != null)
                m_CallbackContext.GetCallbackChannel<ISPIFileJrnlCallback>().CallbackResponse(Response);
        }

        /// <summary>
        /// Sends a lock list the way the job's requester asked: over the service bus or its callback connection.
        /// </summary>
        internal void SendLockList(LockList LockList)
        {
            // Uses the lock list's own ViaServiceBus rather than the job's, so a reply follows the
            // channel its list asked for.
            if (LockList.ViaServiceBus)
                MELRADEXJrnlBus.LockList(LockList);
            else if (m_CallbackContext != null)
                m_CallbackContext.GetCallbackChannel<ISPIFileJrnlCallback>().CallbackLockList(LockList);
        }

        /// <summary>
        /// Applies a trace request to the job's trace.
        /// </summary>
        internal void QueueTraceRequest(RequestTrace Request)
        {
            // Trace request types other than these three change nothing.
            if (Request.RequestType == RequestTrace.RequestTypes.TraceStop)
            {
                TraceWasExplicit = false;
                cSPI.cSPILog.LogStop();
            }
            else if (Request.RequestType == RequestTrace.RequestTypes.TraceStart || Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap)
            {
                TraceWasExplicit = true;
                cSPI.cSPILog.DetailLevel = (Int32)Request.LogDetailLevel;
                cSPI.cSPILog.LogStart(true, true, Request.RequestType == RequestTrace.RequestTypes.TraceStartWrap ? 1000 : 0);
            }
        }

        internal JrnlJobStatistics GetStatistics()
        {
            // A snapshot; NumRecsReturned counts the single-event blocks sent so far.
            return new JrnlJobStatistics() { JobId = JobId, JobDisplayId = JobDisplayId, NumRecsReturned = m_NumRecsReturned, JobStart = m_JobStart };
        }

        public void Dispose()
        {
            // Set first so events in flight stop before the roots are removed.
            Terminate = true;
            lock (m_Roots)
            {
                // A volume is told once per root on it; removing a job it no longer lists does
                // nothing.
                foreach (MonitorRoot Root in m_Roots.Values)
                    Root.Volume.RemoveJob(this);
                m_Roots.Clear();
            }
        }
    }
}
