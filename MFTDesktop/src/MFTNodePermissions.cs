namespace SPIStdEnumLib
{
    using static SPIStdEnumLib.SPIEnums;

    /// <summary>
    /// Tree node rights as the main window's ribbon checks them against MFTTreeNode.Permissions.
    /// </summary>
    public static class MFTTreeNode
    {
        /// <summary>
        /// The rights bits of SPIEnums.PermissionGrantedFlags a tree node command needs.
        /// </summary>
        public static class MFTNodePermissions
        {
            public const PermissionGrantedFlags TREEPERMISSION_ALLOW_READ = PermissionGrantedFlags.Read;
            public const PermissionGrantedFlags TREEPERMISSION_ALLOW_WRITE = PermissionGrantedFlags.Write;
            public const PermissionGrantedFlags TREEPERMISSION_ALLOW_STATUS = PermissionGrantedFlags.ViewStatus;
        }
    }
}
