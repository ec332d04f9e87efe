/*
 * Builds the list of RootPathObjects for this node. It reads the RootPath rows of the parent
 * RuleSetObject and maps each row through Globals.g_RootPathDictionary, so a given RootPathId
 * always yields the same object. An error is reported through DebugNotify, and the rows collected
 * so far are still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using MFTDbHubLib;

namespace MFTDesktop
{
    public partial class RootNode
    {
        /// <summary>
        /// The root paths of the parent job, in RootPathIdx order. Objects already in
        /// g_RootPathDictionary are reused, as LoadRulesForRuleSet does for rules.
        /// </summary>
        internal List<RootPathObject> LoadRootPathsForRuleSet()
        {
            List<RootPathObject> RootPathObjects = new List<RootPathObject>();

            try
            {
                using (MFTEntitiesWrapper EnW = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = EnW.MFTEntities;

                    // With no parent node the list comes back empty.
                    if (m_ParentNodeObject != null)
                    {
                        // A parent of another type throws InvalidCastException here, which the
                        // catch below reports.
                        RuleSetObject RuleSetItem = (RuleSetObject)m_ParentNodeObject;

                        // Rows are read without change tracking; the context behind them is
                        // disposed when the using block ends.
                        List<RootPath> RootPaths
                            = (from rp in EntitiesContext.RootPaths.AsNoTracking()
                               where rp.RuleSetId == RuleSetItem.RuleSetId
                               orderby rp.RootPathIdx
                               select rp).ToList<RootPath>();

                        foreach (RootPath CurrRootPath in RootPaths)
                        {
                            RootPathObject RootPathItm;
                            // An object already in the dictionary keeps its earlier state; the row
                            // just read is not applied to it.
                            if (Globals.g_RootPathDictionary.TryGetValue(CurrRootPath.RootPathId, out RootPathItm) == false)
                            {
                                RootPathItm = new RootPathObject(CurrRootPath, RuleSetItem.RuleSetId, RuleSetItem);
                                Globals.g_RootPathDictionary.Add(CurrRootPath.RootPathId, RootPathItm);
                            }
                            RootPathObjects.Add(RootPathItm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The list returned below may hold only part of the root paths.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            return RootPathObjects;
        }
    }
}
