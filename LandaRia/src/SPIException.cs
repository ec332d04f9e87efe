using System;
using System.Diagnostics;
using System.Text;

namespace LandaRia
{
    /// <summary>
    /// Exception carrying an error number, event severity and category and two application values.
    /// SPIBase keeps one per task (SPI_ThreadException); SPI_ErrAttach fills it and SPI_ErrRaise throws it.
    /// When LogIt is set and the trace is active, the exception is written to the trace on creation.
    /// </summary>
    public class SPIException : Exception
    {
        /// <summary>
        /// Severity thresholds: above SingleCall an error fails the call, from HeadEnd on the client is aborted.
        /// </summary>
        public static class Severities
        {
            public const SPIBase.EventSeverity SingleCall = SPIBase.EventSeverity.Event_Exception;
            public const SPIBase.EventSeverity HeadEnd = SPIBase.EventSeverity.Event_JobFail;
        }

        /// <summary>
        /// Flag values of an exception.
        /// </summary>
        [Flags]
        public enum ExceptionFlags
        {
            None = 0,
        }

        private string m_Message;
        private string m_StackTrace;

        public int ErrNumber { get; set; }
        public SPIBase.EventSeverity EventSeverity { get; set; }
        public SPIBase.EventCategory EventCategory { get; set; }
        public short AppValue1 { get; set; }
        public short AppValue2 { get; set; }

        public override string Message => m_Message ?? "";

        /// <summary>
        /// The stack where the exception was made, or the one it was thrown through.
        /// </summary>
        public override string StackTrace => m_StackTrace ?? base.StackTrace;

        public SPIException(string Message, Exception InnerException)
            : base(Message, InnerException)
        {
            Init(null, false, InnerException, 0, Message, SPIBase.EventSeverity.Event_Warning, SPIBase.EventCategory.Exception, "");
        }

        public SPIException(SPIBase cSPI)
            : this(cSPI, "", false, 0)
        {
        }

        public SPIException(SPIBase cSPI, string Message, int ErrNumber = 0)
            : this(cSPI, Message, true, ErrNumber)
        {
        }

        public SPIException(SPIBase cSPI, string Desc, bool LogIt, int ErrNumber)
            : base(Desc)
        {
            Init(cSPI, LogIt, null, ErrNumber, Desc, SPIBase.EventSeverity.Event_None, SPIBase.EventCategory.None, "");
        }

        public SPIException(SPIBase cSPI, Exception ExError, int ExErrNum = 0, string MessageText = "",
            SPIBase.EventSeverity MessageSeverity = SPIBase.EventSeverity.Event_None, SPIBase.EventCategory MessageCategory = SPIBase.EventCategory.None,
            string Suffix = "")
            : this(cSPI, true, ExError, ExErrNum, MessageText, MessageSeverity, MessageCategory, Suffix)
        {
        }

        public SPIException(SPIBase cSPI, bool LogIt, Exception ExError, int ExErrNum, string MessageText,
            SPIBase.EventSeverity MessageSeverity, SPIBase.EventCategory MessageCategory, string Suffix = "")
            : base(MessageText, ExError)
        {
            Init(cSPI, LogIt, ExError, ExErrNum, MessageText, MessageSeverity, MessageCategory, Suffix);
        }

        public SPIException(SPIBase cSPI, SPIBase.EventSeverity EventSeverity, SPIBase.EventCategory EventCategory, string Message,
            int ErrNumber = 0, string StackTrace = "", bool LogIt = true, Exception InnerException = null)
            : base(Message, InnerException)
        {
            Init(cSPI, LogIt, InnerException, ErrNumber, Message, EventSeverity, EventCategory, "");
            if (!string.IsNullOrEmpty(StackTrace))
            {
                m_StackTrace = StackTrace;
            }
        }

        /// <summary>
        /// An exception without a severity gets Event_Warning and category Exception, as SPI_ErrAttach does.
        /// The message is Desc, then the inner exception's message, then Suffix.
        /// </summary>
        private void Init(SPIBase cSPI, bool LogIt, Exception ExError, int Number, string Desc,
            SPIBase.EventSeverity Severity, SPIBase.EventCategory Category, string Suffix)
        {
            ErrNumber = Number;
            if (ExError != null && Severity == SPIBase.EventSeverity.Event_None)
            {
                Severity = SPIBase.EventSeverity.Event_Warning;
                Category = SPIBase.EventCategory.Exception;
            }
            EventSeverity = Severity;
            EventCategory = Category;
            if (ExError is SPIException InnerSPI)
            {
                if (Number == 0) ErrNumber = InnerSPI.ErrNumber;
                AppValue1 = InnerSPI.AppValue1;
                AppValue2 = InnerSPI.AppValue2;
            }
            m_Message = JoinText(Desc, ExError == null ? "" : SPI_ExceptionMessage(ExError), Suffix);
            if (ExError != null)
            {
                m_StackTrace = ExError.StackTrace;
            }
            else if (m_Message.Length > 0 || Number != 0)
            {
                m_StackTrace = SPIBase.StackTrace(true, 3);
            }

            if (LogIt && cSPI != null && (ExError != null || m_Message.Length > 0) && cSPI.cSPILog.LogIsActive)
            {
                cSPI.cSPILog.InsertMsg(ToString(), true);
            }
        }

        private static string JoinText(params string[] Parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string Part in Parts)
            {
                if (string.IsNullOrEmpty(Part)) continue;
                if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1])) sb.Append(' ');
                sb.Append(Part);
            }
            return sb.ToString();
        }

        public void SetMessage(string Message)
        {
            m_Message = Message;
        }

        public void AddMessage(string Message)
        {
            m_Message = JoinText(m_Message, Message);
        }

        public void AddMessagePrefix(string Message)
        {
            m_Message = JoinText(Message, m_Message);
        }

        /// <summary>
        /// Adds another error to this one: its text is appended, a non-zero Number replaces
        /// ErrNumber and a higher severity replaces severity and category.
        /// </summary>
        public void AddNew(Exception Exception, int Number, string Desc, SPIBase.EventSeverity EventSeverity,
            SPIBase.EventCategory EventCategory, string Suffix = "")
        {
            if (Number != 0)
            {
                ErrNumber = Number;
            }
            if (Exception != null && EventSeverity == SPIBase.EventSeverity.Event_None)
            {
                EventSeverity = SPIBase.EventSeverity.Event_Warning;
                EventCategory = SPIBase.EventCategory.Exception;
            }
            if (EventSeverity > this.EventSeverity)
            {
                this.EventSeverity = EventSeverity;
                this.EventCategory = EventCategory;
            }
            m_Message = JoinText(m_Message, Desc, Exception == null ? "" : SPI_ExceptionMessage(Exception), Suffix);
        }

        public SPIException Clone()
        {
            return (SPIException)MemberwiseClone();
        }

        public void DebugDump()
        {
            Debug.WriteLine(ToString());
        }

        /// <summary>
        /// The text of an exception and its inner exceptions, one line each. Other exception types
        /// are prefixed with their type name, e.g. "System.IO.IOException: Disk full". Null gives "".
        /// </summary>
        public static string SPI_ExceptionMessage(Exception Exception)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception ex = Exception; ex != null; ex = ex.InnerException)
            {
                string Text = ex.Message ?? "";
                if (!(ex is SPIException) && !Text.StartsWith(ex.GetType().FullName))
                {
                    Text = ex.GetType().FullName + ": " + Text;
                }
                if (sb.Length > 0)
                {
                    sb.Append(Environment.NewLine);
                }
                sb.Append(Text);
                // An SPIException's message already holds the text of the exception it wraps.
                if (ex is SPIException)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            string Result = $"SPIException EventSeverity={EventSeverity}, EventCategory={EventCategory}";
            if (ErrNumber != 0)
            {
                Result += $", ErrNumber={ErrNumber}";
            }
            if (AppValue1 != 0 || AppValue2 != 0)
            {
                Result += $", AppValue1={AppValue1:n0}, AppValue2={AppValue2:n0}";
            }
            return Result + Environment.NewLine + "Message=" + Message + Environment.NewLine + "StackTrace=" + StackTrace;
        }

        /// <summary>
        /// ToString with every line led by Indent spaces, for nesting inside a message's ToString.
        /// </summary>
        public string ToString(int Indent)
        {
            string LeadSpaces = new string(' ', Math.Max(Indent, 0));
            return LeadSpaces + ToString().Replace(Environment.NewLine, Environment.NewLine + LeadSpaces);
        }
    }
}
