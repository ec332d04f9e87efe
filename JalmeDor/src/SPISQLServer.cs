using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// A SQL Server instance returned by a SQL browse (BrowseRequest.EnumeratedObjects); the
    /// browse tree never expands it.
    /// </summary>
    [DataContract(Namespace = "http://fileio.example/FileIOService")]
    public class SPISQLServer
    {
    }
}
