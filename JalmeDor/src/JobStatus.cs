/*
 * Carries the status of one scheduled job execution between processes as a data contract:
 * identifiers, step progress, name and type, timestamps, relation and server names, status,
 * operator prompt texts and parallel lists of parent folder ids and names. Every DateTime setter
 * clears the value's Kind, and the constructor starts each timestamp at SPIBase.DBDateZero.
 * ParseStartStopMessages fills the two prompt properties from a free-text comment. ToString
 * renders the whole record for logs, including the ClassSize estimate, and Clone gives each copy
 * its own parent folder lists.
 */
using LandaRia;
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;
using static SPIStdEnumLib.SPIEnums;

namespace JalmeDor
{
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class JobStatus
   {

      #region Data Members

      [DataMember(Order = 1)]
      public Guid DBGuid { get; set; }

      [DataMember(Order = 2)]
      public int FolderId { get; set; }

      [DataMember(Order = 3)]
      public int ScheduleId { get; set; }

      [DataMember(Order = 4)]
      public int ExecId { get; set; }

      [DataMember(Order = 5)]
      public string JobDisplayId { get; set; }

      [DataMember(Order = 6)]
      public int NumSteps { get; set; }

      [DataMember(Order = 7)]
      public int CurStep { get; set; }

      [DataMember(Order = 8)]
      public string JobName { get; set; }

      [DataMember(Order = 9)]
      public SyncObjectTypes JobType { get; set; }

      /// <summary>
      /// Backing field for JobStartTime; its setter stores every value with
      /// DateTimeKind.Unspecified.
      /// </summary>
      private DateTime _JobStartTime;
      [DataMember(Order = 10)]
      public DateTime JobStartTime
      {
         get { return _JobStartTime; }

         // SpecifyKind keeps the clock time but drops any Utc or Local tag, so the serializer
         // writes no zone marker that could shift the value on the receiving side. The other three
         // timestamps follow the same rule.
         set { _JobStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }


      private DateTime _JobCompletedTime;
      [DataMember(Order = 11)]
      public DateTime JobCompletedTime
      {
         get { return _JobCompletedTime; }

         set { _JobCompletedTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }


      private DateTime _NextExecution;
      [DataMember(Order = 12)]
      public DateTime NextExecution
      {
         get { return _NextExecution; }

         set { _NextExecution = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      [DataMember(Order = 13)]
      public int RelationId { get; set; }

      [DataMember(Order = 14)]
      public string RelationName { get; set; }

      private DateTime _RelationStartTime;
      [DataMember(Order = 15)]
      public DateTime RelationStartTime
      {
         get { return _RelationStartTime; }

         set { _RelationStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      [DataMember(Order = 16)]
      public string ServerName { get; set; }

      [DataMember(Order = 17)]
      public JobObjectStatus Status { get; set; }

      [DataMember(Order = 18)]
      public string PromptForStartMessage { get; set; }

      [DataMember(Order = 19)]
      public string PromptForStopMessage { get; set; }

      [DataMember(Order = 20)]
      public string PreferredSchedulerName { get; set; }

      [DataMember(Order = 21)]
      public Guid DesktopFolderId { get; set; }

      [DataMember(Order = 22)]
      public string DesktopFolderName { get; set; }

      [DataMember(Order = 23)]
      public short RuleSetSeq { get; set; }

      [DataMember(Order = 24)]
      public long MFTExecId { get; set; }

      /// <summary>
      /// ToString reads this list index by index together with ParentFolderNames, so the two lists
      /// are expected to have the same length, with entry i of one matching entry i of the other.
      /// </summary>
      [DataMember(Order = 25)]
      public List<int> ParentFolderIds { get; set; }

      [DataMember(Order = 26)]
      public List<string> ParentFolderNames { get; set; }

      /// <summary>
      /// Starts from a shallow copy, then replaces the two list references so the clone's lists are
      /// separate from the original's. The strings in them are immutable and can be shared.
      /// </summary>
      public JobStatus Clone()
      {
         JobStatus clone = null;
         clone = (JobStatus)this.MemberwiseClone();

         if (this.ParentFolderIds != null)
         {
            clone.ParentFolderIds = new List<int>(this.ParentFolderIds);
            clone.ParentFolderNames = new List<string>(this.ParentFolderNames);
         }

         return clone;
      }

      #endregion Data Members


      #region Public Methods

      /// <summary>
      /// Estimates the payload as a fixed 164 bytes (36 + 56 + 40 + 32) for the non-string members,
      /// plus 14, plus the UTF-8 byte count of seven string members joined together.
      /// </summary>
      public int ClassSize
      {
         get
         {
            int scalarFields = (36 + 56 + 40 + 32);

            int stringSize = 0;
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            // String concatenation treats null as empty, so null members add nothing, and
            // characters outside ASCII count two to four bytes. Example: JobDisplayId "J1",
            // JobName "Copy" and the rest null give 6 bytes, so the result is 164 + 14 + 6 = 184.
            // The parent folder lists are not counted.
            stringSize = 14 + encoding.GetByteCount(this.JobDisplayId +
                                                    this.JobName +
                                                    this.RelationName +
                                                    this.ServerName +
                                                    this.DesktopFolderName +
                                                    this.PromptForStartMessage +
                                                    this.PromptForStopMessage);

            return scalarFields + stringSize;
         }//eof get
      }//eof ClasSize()

      /// <summary>
      /// Shows ExecId when it is nonzero and MFTExecId otherwise, then groups the other members on
      /// indented lines. Times use yyyy-MM-dd HH:mm:ss, so a timestamp never set prints as
      /// DBDateZero.
      /// </summary>
      public override string ToString()
      {
         var sb = new StringBuilder(1024);

         sb.Append("JobStatus ");
         sb.AppendFormat("ScheduleId={0}", this.ScheduleId);
         if (this.ExecId != 0)
         {
            sb.AppendFormat(", ExecId={0:n0}", this.ExecId);
         }
         else
         {
            sb.AppendFormat(", MFTExecId={0:n0}", this.MFTExecId);
         }

         sb.AppendFormat(", JobDisplayId={0}, NumSteps={1:n0}, CurStep={2:n0}", this.JobDisplayId, this.NumSteps, this.CurStep);
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("DesktopFolderName={0}", this.DesktopFolderName);
         sb.AppendFormat(", DesktopFolderId={0}", this.DesktopFolderId);
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("FolderId={0}", this.FolderId);
         sb.AppendFormat(", RuleSetSeq={0:n0}", this.RuleSetSeq);
         sb.AppendFormat(", DBGuid={0}", this.DBGuid);
        
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("JobName={0}, JobType={1}, JobStartTime={2:yyyy-MM-dd HH:mm:ss}", this.JobName, this.JobType.ToString(), this.JobStartTime);
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("JobCompletedTime={0:yyyy-MM-dd HH:mm:ss}, NextExecution={1:yyyy-MM-dd HH:mm:ss}", this.JobCompletedTime, this.NextExecution);
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("RelationId={0}, RelationName={1}, RelationStartTime={2:yyyy-MM-dd HH:mm:ss}", this.RelationId, this.RelationName, this.RelationStartTime);
         sb.Append(Environment.NewLine); sb.Append("    ");
         sb.AppendFormat("ServerName={0}, Status={1}", this.ServerName, this.Status.ToString());
         sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);
         // Each prompt line is written only when its message is neither null nor empty.
         if ((this.PromptForStartMessage ?? string.Empty).Length > 0)
         {
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.Append("PromptForStartMessage=");
            sb.Append(this.PromptForStartMessage);
         }
         if ((this.PromptForStopMessage ?? string.Empty).Length > 0)
         {
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.Append("PromptForStopMessage=");
            sb.Append(this.PromptForStopMessage);
         }
         // Writes one line per parent folder, pairing each id with the name at the same index.
         if (this.ParentFolderIds != null && this.ParentFolderIds.Count > 0)
         {
            for (int ix = 0; ix < this.ParentFolderIds.Count; ix++)
            {
               sb.Append(Environment.NewLine); sb.Append("    ");
               sb.AppendFormat("ParentFolderId={0:n0}", this.ParentFolderIds[ix]);
               sb.AppendFormat(", ParentFolderName={0}", this.ParentFolderNames[ix]);
            }
         }
         return sb.ToString();
      }

      /// <summary>
      /// Looks for the markers StartPrompt: and StopPrompt: in Comment. Each message runs from just
      /// after its marker to the next Environment.NewLine, or to the end of the text if there is
      /// none.
      /// </summary>
      public void ParseStartStopMessages(string Comment)
      {
         // Both prompts are reset first, so a comment without a marker leaves that prompt null
         // instead of keeping an earlier value.
         this.PromptForStartMessage = null;
         this.PromptForStopMessage = null;

         if ((Comment ?? string.Empty).Length == 0)
         {
            return;
         }

         int start = Comment.IndexOf("StartPrompt:");
         if (start >= 0)
         {
            start += "StartPrompt:".Length;
            int end = Comment.IndexOf(Environment.NewLine, start);
            if (end < 0)
            {
               end = Comment.Length;
            }
            // A marker at the very end of the text, or directly before a line break, gives an
            // empty span, and the prompt stays null.
            if (end > start)
            {
               // Only spaces are trimmed, not tabs. The code then makes sure the text ends with a
               // period and adds one space. Example: "StartPrompt:  Insert disk" gives "Insert
               // disk. ", while "StartPrompt: Done." gives "Done. ".
               this.PromptForStartMessage = Comment.Substring(start, end - start).Trim(' ');
               if (!this.PromptForStartMessage.EndsWith("."))
               {
                  this.PromptForStartMessage += ". ";
               }
               else
               {
                  this.PromptForStartMessage += " ";
               }
            }
         }
         start = Comment.IndexOf("StopPrompt:");
         if (start >= 0)
         {
            start += "StopPrompt:".Length;
            int end = Comment.IndexOf(Environment.NewLine, start);
            if (end < 0)
            {
               end = Comment.Length;
            }
            if (end > start)
            {
               // Works the same way as the start prompt. Each marker is found by its first
               // occurrence, independently of the other.
               this.PromptForStopMessage = Comment.Substring(start, end - start).Trim(' ');
               if (!this.PromptForStopMessage.EndsWith("."))
               {
                  this.PromptForStopMessage += ". ";
               }
               else
               {
                  this.PromptForStopMessage += " ";
               }
            }
         }
      }//eof ParseStartStopMessages

      /// <summary>
      /// Every timestamp starts at MELRADEXBase.DBDateZero instead of DateTime.MinValue, passing
      /// through the setters so the Kind is Unspecified.
      /// </summary>
      public JobStatus() { this.JobStartTime = SPIBase.DBDateZero; this.JobCompletedTime = SPIBase.DBDateZero; this.NextExecution = SPIBase.DBDateZero; this.RelationStartTime = SPIBase.DBDateZero; }
      #endregion Public Methods
   }//eof class

}//eof namespace
