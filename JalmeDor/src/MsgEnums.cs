/*
 * Defines permission bit flags in which most Allow rights have a matching Deny bit, so a grant is
 * built by ORing values together.
 */
using System;


namespace JalmeDor
{
    public class MsgEnums
    {
        [Flags]
        public enum PermissionGrantedFlags
        {
            None = 0x00,
            AllowFullControl = 0x01,
            AllowModify = 0x02,
            AllowExecute = 0x04,
            AllowRead = 0x08,
            AllowViewStatus = 0x10,
            AllowStopJob = 0x20,

            DenyFullControl = 0x40,
            DenyModify = 0x80,
            DenyExecute = 0x100,
            DenyRead = 0x200,
            DenyViewStatus = 0x400,
            DenyStopJob = 0x800,
            AllowAlterAlerts = 0x1000,
            DenyAlterAlerts = 0x2000,
            AllowRestores = 0x4000,
            DenyRestores = 0x8000,
            /// <summary>
            /// ORs all eight Allow bits and no Deny bits: 0x3F + 0x1000 + 0x4000 = 0x503F.
            /// </summary>
            FullPermissions = (AllowRead | AllowModify | AllowExecute | AllowFullControl | AllowViewStatus | AllowStopJob |
                                        AllowAlterAlerts | AllowRestores)
        }

    }
}
