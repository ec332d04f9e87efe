/*
 * Builds the list of agent computers offered for selection, each labelled with a path-like group
 * name, and lets the user add a new computer through a wizard. LoadAgentList reads the server rows
 * where (ProductUse & 4) is nonzero and StorageType is 0. It builds full folder paths by walking
 * each folder's parent chain and prefixes each server name with its folder path or a fixed group.
 * It then sorts the entries and refills the caller's collection behind a placeholder entry.
 * AddNewComputer runs the wizard, reloads through LoadAgentList and returns the new agent's index.
 * Both methods wrap their work in SPIEnter/SPIExit trace calls and report exceptions through
 * DebugNotify instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Windows;
using MFTCommonLib;
using MFTObjSecurityLib;
using MFTDbHubLib;
using static SPIBaseSource;
using WelreRix;
using LandaRia;
using SPIStdEnumLib;

namespace MFTDesktop
{
   /// <summary>
   /// One entry in the agent list; ServerEntity is null only for the "[Define New Computer]"
   /// placeholder.
   /// </summary>
   public class AgentSelectionItem
   {
      #region Properties
      private static string ModuleName = "AgentSelectionItem";
      public string DisplayName { get; set; }
      public Server ServerEntity { get; set; }

      #endregion Properties

      #region Private Classes

      /// <summary>
      /// One folder row; DisplayName starts as the folder's own name plus a backslash and becomes
      /// the full path after the parent walk.
      /// </summary>
      private class GroupDefintiion
      {
         public string DisplayName { get; set; }
         public string FolderName { get; set; }
         public Guid FolderId { get; set; }
         public Guid ParentFolderId { get; set; }
      }

      #endregion Private Classes

      #region Public Methods

      /// <summary>
      /// SelectedAgent is in and out: on entry its ServerId names the server to reselect, and on
      /// exit it is the matching item from the new list, or null if that server is no longer
      /// listed.
      /// </summary>
      public static void LoadAgentList(ObservableCollection<AgentSelectionItem> AgentList, ref AgentSelectionItem SelectedAgent)
      {
         int Cookie = 0;
         AgentSelectionItem asi;
         int SelectedServerID = 0;

         try
         {
            // Stream trace
            Cookie = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

            // Setup the ServerId we last selected so we can return back to it
            if (SelectedAgent != null && SelectedAgent.ServerEntity != null)
            {
               SelectedServerID = SelectedAgent.ServerEntity.ServerId;
            }
            // Cleared before reloading so an item from the old list is never handed back.
            SelectedAgent = null;

            // Clear the list
            AgentList.Clear();

            using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = MFTDesktop.Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
            {
               MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;


               // Rows are read without change tracking and sorted by name here only as a first
               // pass; the list is sorted again after group prefixes are added.
               List<AgentSelectionItem> ServerList = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking()
                  .Where(s => (s.ProductUse & 4) != 0 && s.StorageType == 0)
                  .OrderBy(s => s.ServerName)
                  .Select(s => new AgentSelectionItem()
                  {
                     DisplayName = s.ServerName,
                     ServerEntity = s
                  })
                  .ToList(), "AllAgents");

               // Now iterate through the folders to add a group display name
               var CustomGroups = EntityHelper.ExecuteLinqQuery(()=>EntitiesContext.ServerFolders
                  .Select(g => new GroupDefintiion()
                  {
                     DisplayName = (g.FolderName + @"\"),
                     FolderId = g.ServerFolderId,
                     FolderName = g.FolderName,
                     ParentFolderId = g.ParentServerFolderId
                  })
                  .ToDictionary(x => x.FolderId), "CustomGroups");

               // Example: folder B whose parent is root folder A (parent id Guid.Empty) goes from
               // "B\" to "A\B\". A parent id missing from the dictionary throws
               // KeyNotFoundException, which is caught below and leaves AgentList empty.
               foreach (GroupDefintiion gd in CustomGroups.Values)
               {
                  // For this current group, find the display name and apply the parents to it
                  Guid ParentFolderId = gd.ParentFolderId;
                  while (ParentFolderId != System.Guid.Empty)
                  {
                     GroupDefintiion gd_parent = CustomGroups[ParentFolderId];
                     gd.DisplayName = gd_parent.FolderName + @"\" + gd.DisplayName;
                     ParentFolderId = gd_parent.ParentFolderId;
                  }

               }

               // Now assign a group to the servers
               foreach (AgentSelectionItem Item in ServerList)   
               {
                  // Get group for the server
                  if (Item.ServerEntity.ServerFolderId != System.Guid.Empty)
                  {
                     // Custom group
                     Item.DisplayName = CustomGroups[Item.ServerEntity.ServerFolderId].DisplayName + Item.DisplayName;
                  }
                  else
                  {
                     // Priority order is custom folder, then hub (HubId nonzero), then workstation
                     // (Flags & 2), else Servers. Example: "PC1" with no folder, HubId 0 and Flags
                     // 2 becomes "Workstations\PC1".
                     if (Item.ServerEntity.HubId != 0)
                     {
                        Item.DisplayName = @"Hubs\" + Item.DisplayName;
                     }
                     else
                     {
                        if ((Item.ServerEntity.Flags & 2) != 0)
                        {
                           Item.DisplayName = @"Workstations\" + Item.DisplayName;
                        }
                        else
                        {
                           Item.DisplayName = @"Servers\" + Item.DisplayName;
                        }
                     }

                  }

               }
               
               // Resort the list
               ServerList = ServerList.OrderBy(a=>a.DisplayName.ToUpperInvariant()).ToList();

               // Add new computer
               if (AgentList.Count == 0)
               {
                  // The placeholder always sits at index 0, so real agents start at index 1.
                  asi = new AgentSelectionItem()
                  {
                     DisplayName = "[Define New Computer]",
                     ServerEntity = null
                  };
                  AgentList.Add(asi);
               }

               // Now add the rest of the computers
               foreach (AgentSelectionItem Item in ServerList)
               {
                  // Add to the list
                  AgentList.Add(Item);

                  // See if this is the one already selected
                  if (SelectedServerID != 0 && Item.ServerEntity.ServerId == SelectedServerID)
                  {
                     // Matched by ServerId because the reload creates new item objects, so the
                     // caller's old reference is replaced.
                     SelectedAgent = Item;
                  }
               }
            }

            return;
         }
         catch (Exception ex)
         {
            Globals.g_WPFThemes.DebugNotify(ex);
         }
         finally
         {
            cSPI.SPIExit(Cookie);
         }
      }

      /// <summary>
      /// Returns the new agent's index in AgentList, or -1 if the wizard does not report success,
      /// the agent is not found in the list, or an exception occurs.
      /// </summary>
      public static int AddNewComputer(MFTObject.WizardOptionFlags WizardOptions, ObservableCollection<AgentSelectionItem> AgentList, Window ParentWindow)
      {
         int Cookie = 0;
         ServerObject NewAgent = null;
         AgentSelectionItem SelectedAgent = null;
         int NewServerIndex = 0;

         NewServerIndex = -1;

         try
         {
            // Stream trace
            Cookie = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

            // Bring up the new agent wizard to define the agent
            NewAgent = new ServerObject((SPIStdEnumLib.MFTEnums.StorageTypes)0);
            // The list is reloaded only when CreateWithWizard returns true.
            if (NewAgent.CreateWithWizard(WizardOptions))
            {
               // Re-load the list of agents
               AgentSelectionItem.LoadAgentList(AgentList, ref SelectedAgent);

               // Now set the index for the caller to the list index of the agent
               NewServerIndex = -1;
               // Starts at 1 to skip the placeholder, whose null ServerEntity would throw when
               // dereferenced.
               for (int i = 1; i < AgentList.Count; i++)
               {
                  if (AgentList[i].ServerEntity.ServerId == NewAgent.ServerId)
                  {
                     NewServerIndex = i;
                     break;
                  }
               }
            }

         }
         catch (Exception ex)
         {
            Globals.g_WPFThemes.DebugNotify(ex);
         }
         finally
         {
            cSPI.SPIExit(Cookie);
         }

         return (NewServerIndex);
      }

      #endregion Public Methods

   }
}
