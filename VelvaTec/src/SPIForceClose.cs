/*
 * Carries the result of forcibly closing open files as a serializable data contract: an error
 * code, how many files were closed, flags, a version and a path, with ToString formatting them for
 * logs.
 */
#region Using directives
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Security.Permissions;
using LandaRia;
using VelvaTec;
using SPIStdEnumLib;
using System.IO.Pipes;
#endregion

namespace VelvaTec
    {
    // Data contract describing the result of forcibly closing open files.

    [DataContract]
    public class SPIForceClose 
        {

        /// <summary>
        /// Order fixes the serialized sequence of members, ErrorCode first through FilePath fifth.
        /// </summary>
        [DataMember(Order = 1)]
        public int ErrorCode { get; set; }

        [DataMember(Order = 2)]
        public int FilesClosed { get; set; }

        [DataMember(Order = 3)]
        public int Flags { get; set; }

        [DataMember(Order = 4)]
        public short Version { get; set; }

        [DataMember(Order = 5)]
        public string FilePath { get; set; }

        public override string ToString()
            {
            // Flags prints in hex and FilesClosed with group separators, so 1200 files show as
            // 1,200 under an English culture.
            return string.Format("ErrorCode={0}, FilesClosed={1:n0}, Flags=0x{2:x}, Version={3}, File path={4}", 
                ErrorCode, FilesClosed, Flags, Version, FilePath);
            }
        }
    }
