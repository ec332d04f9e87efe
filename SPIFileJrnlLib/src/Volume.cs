using ChangeJournal;
using JalmeDor;
using System;
using System.Collections.Generic;

namespace SPIFileJrnlLib
{
    /// <summary>
    /// A volume being journaled: its change journal and the jobs watching roots on it.
    /// </summary>
    internal class Volume : IDisposable
    {
        private readonly UsnJournal m_Journal;                                  // Change journal of this volume.
        private readonly List<Job> m_Jobs = new List<Job>();                    // Jobs with roots on this volume.
        private Int64 m_RecordsRead;                                            // Journal records handed to jobs.

        internal Volume(String DriveLetterUpper)
        {
            DriveLetter = DriveLetterUpper;
            m_Journal = new UsnJournal();
            m_Journal.RecordWritten += OnRecordWritten;
        }

        internal String DriveLetter { get; }

        internal UsnJournal Journal => m_Journal;

        /// <summary>
        /// Starts journaling a root folder for a job.
        /// </summary>
        internal void AddRoot(Job clsJob, String LocalRootPath)
        {
            m_Journal.Watch(LocalRootPath);
            lock (m_Jobs)
            {
                if (!m_Jobs.Contains(clsJob))
                    m_Jobs.Add(clsJob);
            }
        }

        internal void RemoveJob(Job clsJob)
        {
            lock (m_Jobs)
                m_Jobs.Remove(clsJob);
        }

        private void OnRecordWritten(UsnRecord Record)
        {
            Job[] Jobs;
            lock (m_Jobs)
                Jobs = m_Jobs.ToArray();
            foreach (Job clsJob in Jobs)
            {
                m_RecordsRead++;
                clsJob.JournalRecord(this, Record);
            }
        }

        internal JrnlVolumeStatistics GetStatistics()
        {
            return new JrnlVolumeStatistics() { DriveLetter = DriveLetter, FRNLookups = m_RecordsRead };
        }

        public void Dispose()
        {
            m_Journal.Dispose();
        }
    }
}
