namespace MFTDesktop
{
    using System.Data;
    using MFTDbHubLib;

    /// <summary>
    /// The entities wrapper and context as the editors ask for them: with a connection id (always 0,
    /// the hub's own connection) and no serializable isolation, which MFTDbHub's own methods cover.
    /// </summary>
    internal static class MFTDbHubWrapperExtensions
    {
        internal static MFTEntitiesWrapper CreateMftEntitiesWrapper(this MFTDbHub Db, IsolationLevel IsolationLevel, int connectionId, bool useSerializable = false)
        {
            return Db.CreateMftEntitiesWrapper(useSerializable ? IsolationLevel.Serializable : IsolationLevel);
        }

        internal static MftEntities CreateMftEntitiesContext(this MFTDbHub Db, IsolationLevel IsolationLevel, int connectionId, bool useSerializable = false)
        {
            return Db.CreateMftEntitiesContext(useSerializable ? IsolationLevel.Serializable : IsolationLevel);
        }
    }
}
