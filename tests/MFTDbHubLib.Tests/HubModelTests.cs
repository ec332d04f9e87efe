using System;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Linq;
using MFTDbHubLib;
using Xunit;

public class HubModelTests
{
    [Fact]
    public void MftDbModelMapsEveryDbSetAndGivesACreateScript()
    {
        var csb = new EntityConnectionStringBuilder
        {
            Metadata = "res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl",
            Provider = "System.Data.SqlClient",
            ProviderConnectionString = "Data Source=127.0.0.1;Initial Catalog=MFTHub;Integrated Security=true"
        };
        using (var oc = new ObjectContext(new EntityConnection(csb.ConnectionString)) { DefaultContainerName = nameof(MftEntities) })
        {
            oc.MetadataWorkspace.LoadFromAssembly(typeof(MftEntities).Assembly);
            var sets = typeof(MftEntities).GetProperties().Where(p => p.PropertyType.IsGenericType).ToList();
            foreach (var p in sets)
            {
                var ospace = oc.MetadataWorkspace.GetItem<EntityType>(p.PropertyType.GetGenericArguments()[0].FullName, DataSpace.OSpace);
                Assert.Equal(ospace.Name, oc.MetadataWorkspace.GetEdmSpaceType(ospace).Name);
            }
            string script = oc.CreateDatabaseScript();
            Assert.Contains("create table [dbo].[SPI_Control]", script);
            Assert.Contains("create table [dbo].[Security]", script);
        }
    }

    /// <summary>The MRU file as SaveMFTDbConfig writes it (no schema) and LoadMFTDbConfig reads it (Auto).</summary>
    [Fact]
    public void MruConfigurationFileIsWrittenAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        var written = new MftDBConfig();
        var row = written.DBConfig.NewDBConfigRow();
        row.DBConfigId = Guid.NewGuid();
        row.SQLInstanceName = @"HOST\SQL";
        row.DatabaseName = "MFTHub";
        row.HubId = 1000;
        row.LastAccess = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        written.DBConfig.AddDBConfigRow(row);
        written.WriteXml(path, XmlWriteMode.IgnoreSchema);
        try
        {
            var read = new MftDBConfig();
            read.ReadXml(path, XmlReadMode.Auto);
            var back = read.DBConfig.FindByDBConfigId(row.DBConfigId);
            Assert.Equal(@"HOST\SQL", back.SQLInstanceName);
            Assert.Equal((short)1000, back.HubId);
            Assert.Equal(row.LastAccess, back.LastAccess);
            Assert.True(back.IsFlagsNull() && back.IsSqlOnlyForHubNull());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
