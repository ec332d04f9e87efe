using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using LandaRia;
using static SPIBaseSource;

namespace MFTDbHubLib
{
    public partial class MFTDbHub
    {
        public async Task<List<Server>> GetServerListAsync(MftEntities EntitiesContext, HubControl HubControlItem)
        {
            var ServerList = (from hubs in await EntitiesContext.Servers.AsNoTracking().Where(s => (HubControlItem.SourceAgentId == 0 || s.ServerId == HubControlItem.SourceAgentId) && (s.HubId != 0 || !HubControlItem.ForClient)).ToListAsync()
                              join c in EntitiesContext.AgentConnections on hubs.ServerId equals c.RoutingAgentId into Links
                              from f in Links.DefaultIfEmpty()
                              where ((f == null || (f.SourceAgentId == HubControlItem.SourceAgentId && f.DestAgentId != f.RoutingAgentId)) //Normal link to the hub.  
                              )
                              select hubs).Distinct().ToList();

            return ServerList;
        }

        public async Task<List<ServerRouteInfo>> GetServerViewListAsync(MftEntities EntitiesContext, HubControl HubControlItem)
        {
            var ServerList = (from hubs in EntitiesContext.Servers.AsNoTracking().Where(s => (HubControlItem.SourceAgentId == 0 || s.ServerId == HubControlItem.SourceAgentId) && (s.HubId != 0 || !HubControlItem.ForClient))
                              join c in EntitiesContext.AgentConnections on hubs.ServerId equals c.DestAgentId into Links
                              from f in Links.DefaultIfEmpty()
                              where ((f == null || f.SourceAgentId == HubControlItem.SourceAgentId) //Normal link to the hub.  
                              )
                              select new ServerRouteInfo { ServerInfo = hubs, ConnectInfo = f }).Distinct().ToListAsync();
            return await ServerList;
        }
        public async Task<List<Server>> GetHubServerListAsync(MftEntities EntitiesContext, HubControl HubControlItem)
        {
            return await EntitiesContext.Servers.AsNoTracking().Join( EntitiesContext.AgentConnections, s => s.ServerId, c => c.RoutingAgentId, (s, c) => new { s, c })
                .Where(h => (h.c.SourceAgentId == HubControlItem.SourceAgentId && h.c.DestAgentId != h.c.RoutingAgentId))
                .Select(h => h.s).ToListAsync();
            
        }

        public async Task<List<ServerRouteInfo>> GetConnectedServerRouteListAsync(MftEntities EntitiesContext, HubControl HubControlItem)
        {
            return await EntitiesContext.Servers.AsNoTracking().Join(EntitiesContext.AgentConnections, s => s.ServerId, c => c.DestAgentId,
              (s, c) => new ServerRouteInfo { ServerInfo = s, ConnectInfo = c })
              .Where(h => h.ConnectInfo.SourceAgentId == HubControlItem.SourceAgentId).ToListAsync();
        }

        public async Task<List<AgentConfig>> GetAgentConfigListAsync(MftEntities EntitiesContext, HubControl HubControlItem, Server ServerItem)
        {

            return await EntitiesContext.AgentConfigs.AsNoTracking().Where(a => a.AgentId == ServerItem.ServerId).ToListAsync();
        }

        public async Task<List<AgentConnection>> GetAgentConnectionListAsync(MftEntities EntitiesContext, HubControl HubControlItem, Server ServerItem)
        {

            return await EntitiesContext.AgentConnections.AsNoTracking().Where(c => c.SourceAgentId == ServerItem.ServerId).ToListAsync();
        }


        public class ChangeHubAssignmentResponse
        {
            public bool IsSuccessful { get { return (MELRADEXEx == null); } }
            public bool HasBusyHub { get; set; }
            public bool IsNewHub { get; set; }
            public bool NoLongerHub { get; set; }
            public SPIException MELRADEXEx { get; set; }
            public short HubIdAssigned { get; set; }
        }

        public async Task<ChangeHubAssignmentResponse> ChangeHubAssignmentAsync(int ServerId,  bool IgnoreBusy, bool IsHub)
        {
            ChangeHubAssignmentResponse RetStatus = new ChangeHubAssignmentResponse();
            int _IN_TRACE = 0;
            try
            {
                _IN_TRACE = cSPI.SPIEnter(ModuleName + ".ChangeHubAssignmentAsync", SPIBase.EnterExitTraceLevels.Parameter);

                Guid DBGuid;
                DBGuid =  await ControlValueGetAsync("DatabaseGuid", Guid.Empty);

                using (var EntitiesContext = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    List<HubControl> HubList = await EntitiesContext.MFTEntities.HubControls.Where(c => c.HubDBGuid == DBGuid).ToListAsync();
                    var HubListBusy = HubList.Where(c => c.IsActive).ToList();
                    foreach (var HubBusy in HubListBusy)
                    {
                        RetStatus.HasBusyHub = true;
                        if (!IgnoreBusy) throw new SPIException(cSPI, null, 0, $"The Hub '{HubBusy.ServerName}' appears to be running. " +
                            $"All Hub services using this database must be stopped before you can make changes to Hub configurations. ");

                        HubBusy.IsActive = false;
                        await SaveChangesAsync(EntitiesContext.MFTEntities);
                    }

                    var OldServer = EntitiesContext.MFTEntities.Servers.FirstOrDefault(s => s.ServerId == ServerId);
                    if (OldServer == null) throw new SPIException(cSPI, null, 0, "The server you are trying to update for a Hub configuration does not exist. ");

                    var OldHub = HubList.FirstOrDefault(c => c.ServerId ==ServerId);

                    if (!IsHub)
                    {
                        if (OldHub == null)
                        {
                            if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg($"There is no HubControl record for {OldServer.ServerName}. ");
                        }
                        if (OldServer.HubId == 0) throw new SPIException(cSPI, null, 0, $"'{OldServer.ServerName}' is not currently configured as an MFT Hub. ");
                        if (EntitiesContext.MFTEntities.Servers.Where(s => s.HubId != 0).Count() <= 1)
                            throw new SPIException(cSPI, null, 0, $"'{OldServer.ServerName}' cannot be removed as an MFT Hub because it is the only Hub defined. " +
                            $"Run the Desktop program on a new Hub machine and add that machine as a Hub. You can then remove the old Hub reference. ");

                        RetStatus.NoLongerHub = true;
                        OldServer.HubId = 0;

                        if (OldHub != null)
                        {
                            OldHub.IsHub = false;
                            OldHub.AlterDate = DateTime.UtcNow;
                        }

                        await SaveChangesAsync(EntitiesContext.MFTEntities);
                        return RetStatus;
                    }

                    if (OldServer.HubId != 0)
                        throw new SPIException(cSPI, null, 0, $"{OldServer.ServerName} is already configured as a MFT Hub. ");

                    if (OldServer.ServerName.ToUpperInvariant() != SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper)
                        throw new SPIException(cSPI, null, 0, $"You can only assign a new MFT Hub when running the Desktop program on the new Hub machine. " +
                            $"The Hub service needs to reference the database location used by the Desktop. ");


                    short OldHubId = -1;
                    if (OldHub != null)
                    {
                        OldHubId = OldHub.HubId;
                        OldHub.IsHub = true;
                        OldHub.ServerId = OldServer.ServerId;
                        OldHub.ServerName = OldServer.ServerName;
                        OldHub.AlterDate = DateTime.UtcNow;
                    }

                    RetStatus.HubIdAssigned = await ConfigureNewHubAsync(EntitiesContext.MFTEntities, OldHubId, OldServer);
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(OldServer.ToString());

                    await SaveChangesAsync(EntitiesContext.MFTEntities);

                }


                return RetStatus;
            }
            catch (Exception e)
            {
                SPIException MELRADEXEx = new SPIException(cSPI, e); //Wrap the SQL Exception with an SPIException
                RetStatus.MELRADEXEx = MELRADEXEx;
#if DEBUG
                MELRADEXEx.DebugDump();
#endif
                return RetStatus;
            }
            finally
            {
                cSPI.SPIExit(_IN_TRACE);
            }
        }

    }
}
