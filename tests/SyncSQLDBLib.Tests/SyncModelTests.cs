using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using SyncSQLDBLib;
using Xunit;

public class SyncModelTests
{
    [Fact]
    public void SyncDBModelMapsEveryDbSetAndGivesACreateScript()
    {
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/SyncDBModel.csdl|res://*/SyncDBModel.ssdl|res://*/SyncDBModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=SureSync;Integrated Security=true"
        };
        using (var oc = new ObjectContext(new EntityConnection(csb.ConnectionString)) { DefaultContainerName = nameof(SureSyncEntities) })
        {
            oc.MetadataWorkspace.LoadFromAssembly(typeof(SureSyncEntities).Assembly);
            foreach (var p in typeof(SureSyncEntities).GetProperties().Where(p => p.PropertyType.IsGenericType))
            {
                var ospace = oc.MetadataWorkspace.GetItem<EntityType>(p.PropertyType.GetGenericArguments()[0].FullName, DataSpace.OSpace);
                Assert.Equal(ospace.Name, oc.MetadataWorkspace.GetEdmSpaceType(ospace).Name);
            }
            Assert.Contains("create table [dbo].[FileActions]", oc.CreateDatabaseScript());
        }
    }
}
