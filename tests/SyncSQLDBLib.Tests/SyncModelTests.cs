using System;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using SyncSQLDBLib;
using Xunit;

public class SyncModelTests
{
    /// <summary>
    /// The model, its store schema and mapping load from the embedded resources, and each DbSet's class
    /// has every model property with its type. EF's own class loading (LoadFromAssembly) reads every
    /// type of the assembly, its WPF windows too, which Mono cannot load; so the classes are compared here.
    /// </summary>
    [Fact]
    public void SyncDBModelMapsEveryDbSetAndGivesACreateScript()
    {
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/SyncDBModel.csdl|res://*/SyncDBModel.ssdl|res://*/SyncDBModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=SyncDB;Integrated Security=true"
        };
        using (var oc = new ObjectContext(new EntityConnection(csb.ConnectionString)) { DefaultContainerName = nameof(SureSyncEntities) })
        {
            var ws = oc.MetadataWorkspace;
            var sets = ws.GetEntityContainer(nameof(SureSyncEntities), DataSpace.CSpace).BaseEntitySets;
            foreach (var p in typeof(SureSyncEntities).GetProperties().Where(p => p.PropertyType.IsGenericType))
            {
                var clr = p.PropertyType.GetGenericArguments()[0];
                Assert.Equal(clr.Name, sets[p.Name].ElementType.Name);
                foreach (var prop in ws.GetItem<EntityType>("SyncDBModel." + clr.Name, DataSpace.CSpace).Properties)
                {
                    var clrType = clr.GetProperty(prop.Name)?.PropertyType;
                    Assert.Equal(((PrimitiveType)prop.TypeUsage.EdmType).ClrEquivalentType, Nullable.GetUnderlyingType(clrType) ?? clrType);
                }
            }
            ws.GetItemCollection(DataSpace.CSSpace);
            Assert.Contains("create table [dbo].[FileActions]", oc.CreateDatabaseScript());
        }
    }
}
