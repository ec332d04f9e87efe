using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LandaRia
{
    /// <summary>
    /// The trace log of an SPIBase (cSPILog): lines go to a file in LogFolder between LogStart and LogStop.
    /// LogStart with a maxRecordCount starts a wrap trace: only the last maxRecordCount lines are kept,
    /// in memory, and DumpWrapTrace writes them to the file. With BufferedLinesMax above 0, lines are
    /// held until that many are buffered or they are flushed.
    /// </summary>
    public class SPILog : IDisposable
    {
        private class BufferedLine
        {
            public string TaskKey;
            public DateTime Time;
            public string Text;
        }

        private readonly SPIBase m_cSPI;
        private readonly string m_LogName;
        private readonly string m_Extension;
        private readonly object m_Lock = new object();
        private readonly Queue<string> m_WrapLines = new Queue<string>();
        private readonly List<BufferedLine> m_BufferedLines = new List<BufferedLine>();
        private StreamWriter m_Writer;
        private string m_FileName;
        private bool m_Active;
        private int m_WrapSize;
        private bool m_AppendToFile;
        private bool m_MemoryStats;

        public Guid UniqueId { get; } = Guid.NewGuid();
        public string LogFolder { get; set; }
        public string LogFileNamePrefix { get; set; } = "";
        public string Title { get; set; } = "";
        public bool StartFileNameWithDate { get; set; } = true;
        public int DetailLevel { get; set; }
        public int BufferedLinesMax { get; set; }
        public int BufferedLineCount { get; set; }

        /// <summary>
        /// True from LogStart to LogStop, for a full trace and for a wrap trace.
        /// </summary>
        public bool LogIsActive => m_Active;

        public SPILog(SPIBase cSPI, string LogFolder = "", string LogName = "AppLog", string Extension = ".SPI_Log")
        {
            m_cSPI = cSPI;
            this.LogFolder = LogFolder;
            m_LogName = LogName;
            m_Extension = Extension;
        }

        /// <summary>
        /// True while a full trace has its file open.
        /// </summary>
        public bool LogIsOpen()
        {
            return m_Writer != null;
        }

        /// <summary>
        /// Starts the trace. The file is named from LogFileNamePrefix, the program name and, with
        /// StartFileNameWithDate, the start date and time, e.g. "MFTAgent 261213 130501.SPI_Log".
        /// maxRecordCount 0 writes every line to the file; above 0 starts a wrap trace of that many lines.
        /// </summary>
        public void LogStart(bool createFile = true, bool AppendToFile = true, int maxRecordCount = 0)
        {
            lock (m_Lock)
            {
                CloseFile();
                m_WrapSize = maxRecordCount;
                m_WrapLines.Clear();
                m_AppendToFile = AppendToFile;
                m_FileName = NewFileName();
                m_Active = true;
                if (createFile && m_WrapSize <= 0)
                {
                    OpenFile();
                }
                WriteLine(FormatLine("Log started: " + Title + ", Program=" + m_cSPI?.SPI_ProgramName + ", DetailLevel=" + DetailLevel));
            }
        }

        public void LogStop()
        {
            lock (m_Lock)
            {
                if (m_Active)
                {
                    WriteBuffered(m_BufferedLines.ToArray());
                    WriteLine(FormatLine("Log stopped"));
                }
                m_Active = false;
                m_WrapLines.Clear();
                CloseFile();
            }
        }

        /// <summary>
        /// Adds a line to the trace. flushNeeded writes the buffered lines at once. The log's lock is
        /// always taken; lockIt is accepted for the callers that pass it.
        /// </summary>
        public void InsertMsg(string Msg, bool lockIt = false, bool flushNeeded = false)
        {
            if (!m_Active)
            {
                return;
            }

            try
            {
                string Line = FormatLine(Msg);
                lock (m_Lock)
                {
                    if (BufferedLinesMax > 0 && m_WrapSize <= 0)
                    {
                        m_BufferedLines.Add(new BufferedLine { TaskKey = TaskKey(), Time = DateTime.UtcNow, Text = Line });
                        BufferedLineCount++;
                        if (flushNeeded || BufferedLineCount >= BufferedLinesMax)
                        {
                            WriteBuffered(m_BufferedLines.ToArray());
                        }
                    }
                    else
                    {
                        WriteLine(Line);
                    }
                }
            }
            catch (Exception)
            {
                // A trace failure never stops the caller.
            }
        }

        /// <summary>
        /// InsertMsg as an Action&lt;string&gt;, e.g. for Entity Framework's Database.Log.
        /// </summary>
        public void InsertMsgString(string Msg)
        {
            InsertMsg(Msg);
        }

        /// <summary>
        /// Writes the lines a wrap trace holds to the log file and empties the wrap buffer; the wrap
        /// trace goes on.
        /// </summary>
        public void DumpWrapTrace(bool lockIt)
        {
            lock (m_Lock)
            {
                if (m_WrapLines.Count == 0)
                {
                    m_Writer?.Flush();
                    return;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_FileName));
                    using (StreamWriter Writer = new StreamWriter(m_FileName, true, Encoding.UTF8))
                    {
                        Writer.WriteLine(FormatLine($"Wrap trace dump of {m_WrapLines.Count:n0} lines"));
                        foreach (string Line in m_WrapLines)
                        {
                            Writer.WriteLine(Line);
                        }
                    }
                    m_WrapLines.Clear();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes the buffered lines of the current task.
        /// </summary>
        public void FlushBufferedLines()
        {
            TaskReleaseByKey(TaskKey());
        }

        public void FlushBufferedLinesAllThreads()
        {
            lock (m_Lock)
            {
                WriteBuffered(m_BufferedLines.ToArray());
            }
        }

        /// <summary>
        /// Writes the buffered lines of the last Seconds seconds and drops older ones.
        /// </summary>
        public void FlushBufferedLinesSince(double Seconds)
        {
            lock (m_Lock)
            {
                DateTime Now = DateTime.UtcNow;
                m_BufferedLines.RemoveAll(l => (Now - l.Time).TotalSeconds > Seconds);
                WriteBuffered(m_BufferedLines.ToArray());
            }
        }

        /// <summary>
        /// Writes the buffered lines of a task that ends.
        /// </summary>
        public void TaskReleaseByKey(string TaskKey)
        {
            lock (m_Lock)
            {
                WriteBuffered(m_BufferedLines.FindAll(l => l.TaskKey == TaskKey).ToArray());
            }
        }

        /// <summary>
        /// Adds the managed memory in use to each line until MemoryStatsStop.
        /// </summary>
        public void MemoryStatsStart()
        {
            m_MemoryStats = true;
        }

        public void MemoryStatsStop()
        {
            m_MemoryStats = false;
        }

        public void Dispose()
        {
            LogStop();
        }

        private string TaskKey()
        {
            return m_cSPI == null ? "M" + Environment.CurrentManagedThreadId : m_cSPI.CurrentTaskKey();
        }

        private string FormatLine(string Msg)
        {
            string Line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Environment.CurrentManagedThreadId,4} {Msg}";
            if (m_MemoryStats)
            {
                Line += $" [Mem={GC.GetTotalMemory(false):n0}]";
            }
            return Line;
        }

        private string NewFileName()
        {
            string Folder = LogFolder;
            if (string.IsNullOrWhiteSpace(Folder))
            {
                Folder = m_cSPI == null ? Path.GetTempPath() : m_cSPI.SharedDataFolderForProductVersion + "Traces";
            }
            string Name = LogFileNamePrefix + (string.IsNullOrEmpty(m_cSPI?.SPI_ProgramName) ? m_LogName : m_cSPI.SPI_ProgramName);
            if (StartFileNameWithDate)
            {
                Name += DateTime.Now.ToString(" yyMMdd HHmmss");
            }
            return Path.Combine(Folder, Name + m_Extension);
        }

        private void OpenFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_FileName));
            m_Writer = new StreamWriter(m_FileName, m_AppendToFile, Encoding.UTF8) { AutoFlush = true };
        }

        private void CloseFile()
        {
            if (m_Writer != null)
            {
                m_Writer.Dispose();
                m_Writer = null;
            }
        }

        /// <summary>
        /// Called under m_Lock. A wrap trace keeps the line in its buffer, dropping the oldest one.
        /// </summary>
        private void WriteLine(string Line)
        {
            if (m_WrapSize > 0)
            {
                m_WrapLines.Enqueue(Line);
                while (m_WrapLines.Count > m_WrapSize)
                {
                    m_WrapLines.Dequeue();
                }
                return;
            }
            if (m_Writer == null && m_Active && m_FileName != null)
            {
                OpenFile();
            }
            m_Writer?.WriteLine(Line);
        }

        private void WriteBuffered(BufferedLine[] Lines)
        {
            foreach (BufferedLine Line in Lines)
            {
                m_BufferedLines.Remove(Line);
                WriteLine(Line.Text);
            }
            BufferedLineCount = m_BufferedLines.Count;
        }
    }
}
