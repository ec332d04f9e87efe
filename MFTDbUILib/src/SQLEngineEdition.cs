namespace MFTDbUILib
{
    /// <summary>Values of SERVERPROPERTY('EngineEdition') that the database lists check.</summary>
    internal enum SQLEngineEdition
    {
        Express = 4
    }
}
