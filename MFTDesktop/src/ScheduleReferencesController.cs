using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MFTDesktop;

namespace MFTDbHubLib
{
    /// <summary>
    /// The root paths a schedule is used by, as the schedule usage tab lists them.
    /// </summary>
    internal static class ScheduleReferencesController
    {
        /// <summary>
        /// Root paths whose ScheduleId is the schedule's, each with its volume path, the storage
        /// server's name and the agent's name, ordered by volume path and path.
        /// </summary>
        internal static List<RootPathRef> GetRootPathReferences(MftEntities EntitiesContext, Guid ScheduleId)
        {
            return GetReferences(EntitiesContext, EntitiesContext.RootPaths.AsNoTracking().Where(rp => rp.ScheduleId == ScheduleId));
        }

        /// <summary>
        /// Root paths whose IntervalSetId is the interval set's, listed the same way.
        /// </summary>
        internal static List<RootPathRef> GetIntervalSetRootPathReferences(MftEntities EntitiesContext, Guid IntervalSetId)
        {
            return GetReferences(EntitiesContext, EntitiesContext.RootPaths.AsNoTracking().Where(rp => rp.IntervalSetId == IntervalSetId));
        }

        private static List<RootPathRef> GetReferences(MftEntities EntitiesContext, IQueryable<RootPath> RootPaths)
        {
            return WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                (from rp in RootPaths
                 join v in EntitiesContext.Volumes on rp.VolumeId equals v.VolumeId
                 join s in EntitiesContext.Servers on v.ServerId equals s.ServerId
                 join a in EntitiesContext.Servers on v.AgentId equals a.ServerId into agents
                 from a in agents.DefaultIfEmpty()
                 orderby v.VolumePath, rp.Path
                 select new { rp, v.VolumePath, s.ServerName, AgentName = a == null ? s.ServerName : a.ServerName })
                .ToList()
                .Select(r => new RootPathRef { RootPathReference = r.rp, VolumePath = r.VolumePath, ServerName = r.ServerName, AgentName = r.AgentName })
                .ToList(), "RootPathReferences");
        }
    }
}
