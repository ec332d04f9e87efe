/*
 * Places one step of a schedule: ScheduleId and JobStep identify the step, and RelationId names
 * the relation it runs. Clone gives a detached copy and ToString gives a log line.
 */
using System;
using System.Linq;
using System.Text;

using static SPIStdEnumLib.SureSyncEnums;
using LandaRia;
namespace SyncSQLDBLib
{
    /// <summary>
    /// Defines a schedulable job with steps that are defined by a relation.
    /// </summary>
    public class JobDefinition
    {
        public int ScheduleId { get; set; }
        public short JobStep { get; set; }
        public int RelationId { get; set; }
        public int Flags { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual Schedule Schedule { get; set; }
        public virtual RelationJob RelationJob { get; set; }


        public JobDefinition Clone()
        {
            // MemberwiseClone copies every field shallowly. Nulling both navigation properties
            // leaves the copy with only ids, flags and audit values, detached from the Schedule
            // and RelationJob objects.
            JobDefinition lReturn = (JobDefinition)this.MemberwiseClone();

            lReturn.RelationJob = null;
            lReturn.Schedule = null;

            return lReturn;
        }


        public override string ToString()
        {
            StringBuilder lsb = new StringBuilder(2048);

            lsb.AppendFormat("JobDefinition ScheduleId={0:n0}, JobStep={1:n0}", ScheduleId, JobStep);
            lsb.AppendFormat(", RelationId={0:n0}", RelationId);

            lsb.Append(Environment.NewLine + "    ");
            lsb.AppendFormat("Flags={0}", Flags);
            // AlterDate is printed as stored, without time-zone conversion.
            lsb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            lsb.AppendFormat(", AlterUser={0}", AlterUser);
            return lsb.ToString();
        }
    }
}
