/*
 * Tests of the hub's Entity Framework model and of its saved database list. The model tests build
 * an entity connection string from the three embedded model resources, then use the context's
 * ObjectContext metadata to check each generic context property and to call the private
 * create-script builder. The last test redirects PUBLIC to a throwaway folder, fills DBConfig
 * rows, saves them and reads them back through a second hub. The test collection name is shared
 * with ScriptRunnerTests, so xUnit runs these tests one at a time rather than in parallel with
 * those.
 */
using System;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Reflection;
using LandaRia;
using MFTDbHubLib;
using Xunit;

[Collection("MFTDbHub")]
public class HubModelTests
{
    [Fact]
    public void MftDbModelMapsEveryDbSetAndGivesACreateScript()
    {
        // The metadata string names the conceptual, storage and mapping resources; all three are
        // needed before the metadata workspace can resolve types.
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=MFTHub;Integrated Security=true"
        };
        using (var db = new MftEntities(csb.ConnectionString))
        {
            var oc = ((IObjectContextAdapter)db).ObjectContext;
            // Every public property of the context with a generic type is taken to be an entity
            // set; its single generic argument is the entity's CLR type.
            var sets = typeof(MftEntities).GetProperties().Where(p => p.PropertyType.IsGenericType).ToList();
            foreach (var p in sets)
            {
                // GetItem throws when the CLR type has no object-space entity type, so any set
                // whose type the model does not map fails the test here.
                var ospace = oc.MetadataWorkspace.GetItem<EntityType>(p.PropertyType.GetGenericArguments()[0].FullName, DataSpace.OSpace);
                // The object-space type is mapped to its conceptual type, and the two must carry
                // the same name.
                Assert.Equal(ospace.Name, oc.MetadataWorkspace.GetEdmSpaceType(ospace).Name);
            }
            // The hub's own create script: the history tables are left to the history created after it.
            string script = (string)typeof(MFTDbHub).GetMethod("HubCreateTableScript", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { oc });
            Assert.StartsWith("create table [dbo].[AccessKeys]", script);
            Assert.Contains("create table [dbo].[SPI_Control]", script);
            Assert.Contains("create table [dbo].[Security]", script);
            // None of these five tables may appear in the hub's own script.
            foreach (var history in new[] { "FileIdDefinitions", "FileStates", "JobStatistics", "QueuedFolderScans", "RootCheckpoints" })
                Assert.DoesNotContain("[dbo].[" + history + "]", script);
        }
    }

    /// <summary>The history created with a new hub database has the DbId its opening (OpenAllHistoryDatabasesAsync) checks for: 0.</summary>
    [Fact]
    public void NewHubHistoryHasTheDbIdItIsOpenedWith()
    {
        // The private static field is read by reflection; its boxed value must equal the int 0.
        Assert.Equal(0, typeof(MFTDbHub).Assembly.GetType("MFTDbHubLib.HubModel").GetField("hubN", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    /// <summary>SaveMFTDbConfig writes the MRU file only when every new row has Register1; a new hub's DbMRUList reads it back newest first.</summary>
    [Fact]
    public void MruListIsSavedAndReadBackNewestFirst()
    {
        // The unique folder keeps runs apart, and the finally block deletes it even when an
        // assertion fails.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(dir, "p"));
        try
        {
            var cSPI = new SPIBase("MFTDbHubLibTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
            var hub = new MFTDbHub(cSPI, null);
            Assert.Empty(hub.DbMRUList);
            var rows = hub.MftDBDataSet.DBConfig;
            foreach (var name in new[] { "OLD", "NEW" })
            {
                var row = rows.NewDBConfigRow();
                row.DBConfigId = Guid.NewGuid();
                row.SQLInstanceName = name;
                row.DatabaseName = "MFTHub";
                row.Register2 = "";
                // NEW is accessed a day after OLD, so the newest-first order expected below puts
                // NEW ahead of OLD.
                row.LastAccess = name == "NEW" ? DateTime.UtcNow : DateTime.UtcNow.AddDays(-1);
                rows.AddDBConfigRow(row);
            }
            hub.SaveMFTDbConfig();
            // No row has Register1 yet, so saving must not write the file.
            Assert.False(File.Exists(hub.MftDBConfigPath));

            foreach (var row in rows) row.Register1 = "r";
            hub.SaveMFTDbConfig();
            // A second hub reads the file fresh, so the list comes from disk rather than from the
            // first hub's rows.
            var back = new MFTDbHub(cSPI, null).DbMRUList;
            Assert.Equal(new[] { "NEW", "OLD" }, back.Select(m => m.SQLInstanceName));
            // Ordinals start at 1 and follow the newest-first order.
            Assert.Equal(new[] { 1, 2 }, back.Select(m => m.Ordinal));
            Assert.True(back[0].SqlOnlyForHub);
        }
        finally
        {
            // PUBLIC is cleared before the folder is deleted, so later tests do not see the
            // redirected path.
            Environment.SetEnvironmentVariable("PUBLIC", null);
            Directory.Delete(dir, true);
        }
    }
}
