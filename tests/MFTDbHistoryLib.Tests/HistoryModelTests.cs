/*
 * Checks the history entity model from its embedded metadata alone. Each generic property of
 * MFTHistoryEntities must map to an entity type of the same class name and to an entity set of the
 * property's name. The store script built from the model must hold the expected table, key and
 * column.
 */
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using MFTDbHistoryLib;
using Xunit;

public class HistoryModelTests
{
    /// <summary>The context's own metadata string, resolved from the embedded resources (no server is opened).</summary>
    static ObjectContext Context()
    {
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/MFTHistoryModel.csdl|res://*/MFTHistoryModel.ssdl|res://*/MFTHistoryModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=MFTHistory;Integrated Security=true"
        };
        var oc = new ObjectContext(new EntityConnection(csb.ConnectionString)) { DefaultContainerName = nameof(MFTHistoryEntities) };
        // Loads the assembly's CLR types into the object space, which the GetItem call with
        // DataSpace.OSpace below needs.
        oc.MetadataWorkspace.LoadFromAssembly(typeof(MFTHistoryEntities).Assembly);
        return oc;
    }

    [Fact]
    public void EveryDbSetMapsOntoItsEntityClass()
    {
        using (var oc = Context())
        {
            var ws = oc.MetadataWorkspace;
            // Generic properties are taken as the entity sets, and the model is expected to have
            // 11 of them.
            var sets = typeof(MFTHistoryEntities).GetProperties().Where(p => p.PropertyType.IsGenericType).ToList();
            Assert.Equal(11, sets.Count);
            foreach (var p in sets)
            {
                var clr = p.PropertyType.GetGenericArguments()[0];
                var ospace = ws.GetItem<EntityType>(clr.FullName, DataSpace.OSpace);
                var cspace = ws.GetEdmSpaceType(ospace);
                Assert.Equal(clr.Name, cspace.Name);
                Assert.Contains(ws.GetEntityContainer(nameof(MFTHistoryEntities), DataSpace.CSpace).BaseEntitySets, s => s.Name == p.Name);
            }
        }
    }

    [Fact]
    public void CreateScriptIsGeneratedFromTheModel()
    {
        using (var oc = Context())
        {
            // The script comes from the storage model, so the names asserted below are the ones
            // its SSDL declares.
            string script = oc.CreateDatabaseScript();
            Assert.Contains("create table [dbo].[FileStates]", script);
            Assert.Contains("primary key ([FileInstanceId])", script);
            Assert.Contains("[RootPathId] [uniqueidentifier] not null", script);
        }
    }
}
