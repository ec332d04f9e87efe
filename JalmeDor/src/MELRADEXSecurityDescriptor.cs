using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal; // For the IdentityReference class.

using static SPIStdEnumLib.WinAPIs;
using SPIStdEnumLib;
using VelvaTec;

namespace JalmeDor
{
    /// <summary>
    /// Holds one file's security descriptor with the SecInfo bits, flags and path used to compare
    /// it against another descriptor or to trace it as text.
    /// </summary>
    public class MELRADEXSecurityDescriptor
    {
        private const string ModuleName = "MELRADEXSecurityDescriptor";

        public MELRADEXSecurityDescriptor() { }

        /// <summary>
        /// Bit flags that are combined with OR. A new member needs its own unused bit so it never
        /// overlaps an existing one.
        /// </summary>
        [Flags]
        public enum MELRADEX_SecurityDescriptor_Flags
        {
            None = 0x000,
            MELRADEXSecurFlag_Compare = 0x001, // Indicates that the passed object is used for comparing existing SecurityDescriptors.
            MELRADEXSecurFlag_SimStream = 0x002, // The set operation will be simulated for the URI (to cause an exception to be thrown).
            MELRADEXSecurFlag_Backup = 0x004, // Backup SERCURITY MODE=2)
            MELRADEXSecurFlag_MELRADEX_SIDNames = 0x010, // SID Names are sent as MELRADEX SecurityDescriptorStrings (for remote Windows systems),
                                               // and Ids are sent as StringSecurityDescriptors (for Linux systems).
            MELRADEXSecurFlag_MELRADEX_DestSD = 0x020, // Destinatin SecurityDescriptor,
            MELRADEXSecurFlag_Trace = 0x040, // Create a log file of the MELRADEXSecurityDescritor processing.
            READONLY = 0x080,
            READONLY_FOLDER = 0x100,
        }

        public int ErrorCode { get; set; }
        public MELRADEX_SecurityDescriptor_Flags Flags { get; set; }
        public SECURITY_INFORMATION SecInfo { get; set; }
        public int NetType { get; set; }
        public MELRADEXPathInfo FilePath { get; set; }
        public CommonSecurityDescriptor SecurityDescriptor { get; set; }

        /// <summary>
        /// Trace text for logging. A null SecurityDescriptor is reported in the text instead of
        /// throwing.
        /// </summary>
        public override string ToString()
        {
            string sMessage = null;

            sMessage = string.Format("Error code={0}, Flags={1}, SecInfo={2}, NetType={3}, FilePath={4}",
                ErrorCode, Flags, SecInfo, NetType, FilePath);
            sMessage += "Security Descriptor: " + Environment.NewLine;
            if (SecurityDescriptor == null)
            {
                sMessage += "No SecurityDescriptor present. ";
            }
            else
            {
                sMessage += TraceSecurityDescriptor(SecurityDescriptor);
            }

            return sMessage;
        }
        /// <summary>
        /// Compare the existing SecurityDescriptor with the passed one. The SecInfo bits of matching parts are cleared;
        /// returns true when Owner, DACL and SACL all match.
        /// </summary>
        /// <param name="SDToCompare"></param>
        public bool CompareSecurity(CommonSecurityDescriptor SDToCompare)
        {
            // Both SecurityDescriptor and SDToCompare must be non-null, because their members are
            // read without checks. SecInfo is changed in place, so callers see afterwards which
            // parts still differ.
            bool bReturnValue = false;
            CommonSecurityDescriptor csdExistingSD = SecurityDescriptor;

            // Inherited ACEs are ignored when comparing the ACLs.
            if ((SecInfo & SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION) == SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION)
            {
                // A part's bit is cleared only when that part is treated as matching. Whatever bit
                // stays set marks a part that differs. Example: SecInfo=0x5 (Owner|DACL) with
                // equal owners but different DACLs leaves 0x4, and the method returns false.
                if ((csdExistingSD.Owner == null) && (SDToCompare.Owner == null))
                {
                    // Both Owners are null - treated as matching.
                    SecInfo &= ~SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION;
                }
                else if (csdExistingSD.Owner == null || SDToCompare.Owner == null)
                {
                    // Only one Owner is present - not compared.
                    SecInfo &= ~SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION;
                }
                else if (csdExistingSD.Owner  != null && SDToCompare.Owner != null)
                {
                    // Owners are compared by SID string, so two identities count as equal only
                    // when their SID values are identical.
                    if (csdExistingSD.Owner.Value == SDToCompare.Owner.Value)
                    {
                        // both are SIDS and are the same - do nothing.
                        SecInfo &= ~SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION;
                    }
                }
            }

            // For the specified object, indicates whether the discretionary access control list (DACL) — that is, the access-control list (ACL) pointed to by 
            // the DACL member of a SECURITY_DESCRIPTOR — is present in the security descriptor. If DACL is present, the security descriptor grants or denies 
            // access to users and groups specifically named in the ACL. Otherwise, the object's DACL grants full access to everyone.
            if ((SecInfo & SECURITY_INFORMATION.DACL_SECURITY_INFORMATION) == SECURITY_INFORMATION.DACL_SECURITY_INFORMATION)
            {
                // Only explicit ACEs take part in the ACL comparison. CompareACL skips inherited
                // ones, so descriptors that differ only in inherited entries compare as equal.
                if (CompareACL(SecurityDescriptor.DiscretionaryAcl, SDToCompare.DiscretionaryAcl))
                {
                    // Matching DACLs - DACL_SECURITY_INFORMATION is not a bit to set.
                    SecInfo &= ~SECURITY_INFORMATION.DACL_SECURITY_INFORMATION;
                }
            }

            if ((SecInfo & SECURITY_INFORMATION.SACL_SECURITY_INFORMATION) == SECURITY_INFORMATION.SACL_SECURITY_INFORMATION)
            {
                if (CompareACL(SecurityDescriptor.SystemAcl, SDToCompare.SystemAcl))
                {
                    // Matching SACLs - SACL_SECURITY_INFORMATION is not a bit to set.
                    SecInfo &= ~SECURITY_INFORMATION.SACL_SECURITY_INFORMATION;
                }
            }


            // Bits other than Owner, DACL and SACL are left alone and do not affect the result.
            // Example: SecInfo=0x2 with nothing else set returns true.
            if ((SecInfo & (SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION | SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | SECURITY_INFORMATION.SACL_SECURITY_INFORMATION)) == 0)
            {
                // Only Owner, DACL and SACL are compared. 
                //  OWNER_SECURITY_INFORMATION=0x00000001L    => Compare the Owners
                //  DACL_SECURITY_INFORMATION =0x00000004L    => Compare the DACL
                //  SACL_SECURITY_INFORMATION =0x00000008L    => Compare the SACL
                // All three masked and now 0, so return true.
                bReturnValue = true;
            }

            return bReturnValue;
        }

        /// <summary>
        /// Set comparison of the explicit (non-inherited) ACEs in both directions. Order and
        /// duplicates are ignored, so [A, A] equals [A]. Two null ACLs match; exactly one null ACL
        /// does not.
        /// </summary>
        private bool CompareACL(CommonAcl pACL1, CommonAcl pACL2)
        {
            bool bRetVal = false;

            if ((pACL1 == null) && (pACL2 == null))
            {
                return true;
            }

            if ((pACL1 == null) || (pACL2 == null))
            {
                return false;
            }

            {
                // Every entry must be a CommonAce, or the cast throws InvalidCastException.
                AceEnumerator enumerator = pACL1.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    CommonAce pCurrentAce = (CommonAce)enumerator.Current;
                    bool bFoundMatch = false;

                    // Inherited ACEs on either side are skipped. An ACL holding only inherited
                    // ACEs therefore matches an empty ACL.
                    if ((pCurrentAce.AceFlags & AceFlags.Inherited) == 0)
                    {
                        AceEnumerator enumerator2 = pACL2.GetEnumerator();
                        while (enumerator2.MoveNext())
                        {
                            CommonAce pCurrentAce2 = (CommonAce)enumerator2.Current;
                            if ((pCurrentAce2.AceFlags & AceFlags.Inherited) == 0)
                            {
                                if (pCurrentAce.AceFlags == pCurrentAce2.AceFlags &&
                                pCurrentAce.AceType == pCurrentAce2.AceType &&
                                pCurrentAce.AccessMask == pCurrentAce2.AccessMask &&
                                pCurrentAce.PropagationFlags == pCurrentAce2.PropagationFlags &&
                                pCurrentAce.AuditFlags == pCurrentAce2.AuditFlags &&
                                pCurrentAce.SecurityIdentifier.Value == pCurrentAce2.SecurityIdentifier.Value)
                                {
                                    bFoundMatch = true;
                                    break;
                                }
                            }
                        }

                        if (bFoundMatch == false)
                        {
                            return false;
                        }
                    }
                }
            } // AceEnumerator lifetime

            // Check the reverse as well, to flag that there's an ACE 
            // that exists that the first test does not detect.
            {
                // The second pass finds ACEs that exist only in pACL2. The first pass alone would
                // accept pACL2 as a superset of pACL1.
                AceEnumerator enumerator = pACL2.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    CommonAce pCurrentAce = (CommonAce)enumerator.Current;
                    bool bFoundMatch = false;

                    if ((pCurrentAce.AceFlags & AceFlags.Inherited) == 0)
                    {
                        AceEnumerator enumerator2 = pACL1.GetEnumerator();
                        while (enumerator2.MoveNext())
                        {
                            CommonAce pCurrentAce2 = (CommonAce)enumerator2.Current;
                            if ((pCurrentAce2.AceFlags & AceFlags.Inherited) == 0)
                            {
                                if (pCurrentAce.AceFlags == pCurrentAce2.AceFlags &&
                                pCurrentAce.AceType == pCurrentAce2.AceType &&
                                pCurrentAce.AccessMask == pCurrentAce2.AccessMask &&
                                pCurrentAce.PropagationFlags == pCurrentAce2.PropagationFlags &&
                                pCurrentAce.AuditFlags == pCurrentAce2.AuditFlags &&
                                pCurrentAce.SecurityIdentifier.Value == pCurrentAce2.SecurityIdentifier.Value)
                                {
                                    bFoundMatch = true;
                                    break;
                                }
                            }
                        }

                        if (bFoundMatch == false)
                        {
                            // bRetVal is still false here, so this returns false.
                            return bRetVal;
                        }
                    }
                }
            } // AceEnumerator lifetime

            return true;
        }

        public static string TraceSecurityDescriptor(CommonSecurityDescriptor SecurityDescriptor)
        {
            return TraceSecurityDescriptor(SecurityDescriptor, 0);
        }
        /// <summary>
        /// Indent adds that many spaces after each line break this method writes itself. Lines
        /// produced by TraceACL are not indented. Indent values of zero or less add no spaces.
        /// </summary>
        public static string TraceSecurityDescriptor(CommonSecurityDescriptor SecurityDescriptor, int Indent)
        {
            string sMessage = null;
            var sbrMessage = new StringBuilder(2048);

            try
            {
                string nl = Environment.NewLine;
                if (Indent > 0)
                {
                    nl += new string(' ', Indent);
                }

                if (SecurityDescriptor == null)
                {
                    sbrMessage.Append("No security descriptor set.");
                }
                else
                {
                    sbrMessage.AppendFormat("MELRADEXSecurityDescriptor BinaryLength={0:n0}, ControlFlags={1}, IsContainer={2}, IsDS={3}",
                        SecurityDescriptor.BinaryLength, SecurityDescriptor.ControlFlags.ToString(),
                        SecurityDescriptor.IsContainer, SecurityDescriptor.IsDS);

                    // bFirst makes the first flag name in a group start on a new line and puts ",
                    // " before each later one.
                    bool bFirst = true;

                    if ((SecurityDescriptor.ControlFlags & ControlFlags.OwnerDefaulted) != 0)
                    {
                        // If this flag is set, it indicates that the SID identifier of the security descriptor's
                        // owner was obtained by a defaulting mechanism. This allows management applications to identify
                        // which objects have default owners. 
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_OWNER_DEFAULTED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.GroupDefaulted) != 0)
                    {
                        // If this flag is set, it indicates that the SID of the security descriptor's group was
                        // obtained by a defaulting mechanism. This allows management applications to 
                        // identify which objects have default group IDs. 
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_GROUP_DEFAULTED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclDefaulted) != 0)
                    {
                        // If this flag is set, it indicates that the security descriptor's discretionary access control
                        // list (ACL) was obtained by a defaulting mechanism. This allows management applications to
                        // identify which objects have default DACLs. 
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_DACL_DEFAULTED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclDefaulted) != 0)
                    {
                        // If this flag is set, the security descriptor's system access control list (SACL)
                        // was obtained by a defaulting mechanism. This allows management applications
                        // to identify which objects have default SACLs.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SACL_DEFAULTED");
                    }
                    // ...and now for the ones that are present.
                    bFirst = true;
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) != 0)
                    {
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_DACL_PRESENT");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclPresent) != 0)
                    {
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SACL_PRESENT");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclAutoInheritRequired) != 0)
                    {
                        // Requests the MELRADEX provider to use auto-inherit rules for the DACL of the object created or modified by the request.
                        // Applies only to CreateFile and SetFileSecurity
                        // Requires SE_SECURITY_NAME (SE_SACL_NAME)
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_DACL_AUTO_INHERIT_REQ");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclAutoInheritRequired) != 0)
                    {
                        // Requests the MELRADEX provider to use auto-inherit rules for the SACL of the object created or modified by the request.
                        // Applies only to CreateFile and SetFileSecurity
                        // Requires SE_SECURITY_NAME (SE_SACL_NAME)
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SACL_AUTO_INHERIT_REQ");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclAutoInherited) != 0)
                    {
                        // Security descriptor returned by an MELRADEX provider that supports automatic propagation of inheritable
                        // ACEs to child objects. This control bit may be set only by the provider of a file objects.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_DACL_AUTO_INHERITED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclAutoInherited) != 0)
                    {
                        // Security descriptor returned by an MELRADEX provider that supports automatic propagation of inheritable
                        // ACEs to child objects. This control bit may be set only by the provider of a file objects.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SACL_AUTO_INHERITED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0)
                    {
                        // Prevents the DACL of the SD from being modified by inheritable ACEs, if the security descriptor
                        // is modified using further MELRADEX create/set Object calls.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_DACL_PROTECTED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclProtected) != 0)
                    {
                        // Prevents the SACL of an SD from being modified by inheritable ACEs, if the security descriptor
                        // is modified using further MELRADEX create/set Object calls.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SACL_PROTECTED");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.RMControlValid) != 0)
                    {
                        // The resource manager control bits in the SD are set, the bits are to be used by systems that are Windows XP
                        // or more recent versions of Windows.
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_RM_CONTROL_VALID");
                    }
                    if ((SecurityDescriptor.ControlFlags & ControlFlags.SelfRelative) != 0)
                    {
                        // Indicates whether the security descriptor is in self-relative form. In self-relative form, the security descriptor is in a contiguous block of
                        // memory, and all the pointers in the security descriptor are offsets to locations in that security descriptor.
                        // SE_SELF_RELATIVE = $8000 - (ON=Relative Form, OFF-Absolute)
                        if (bFirst)
                        {
                            sbrMessage.Append(nl);
                            bFirst = false;
                        }
                        else
                        {
                            sbrMessage.Append(", ");
                        }
                        sbrMessage.Append("SE_SELF_RELATIVE");
                    }
                    // Two line breaks leave a blank line between sections. The Owner/Group, DACL
                    // and SACL sections follow the same pattern.
                    sbrMessage.Append(nl);
                    sbrMessage.Append(nl);
                    // ...Owner and Group Ids
                    if (SecurityDescriptor.Owner == null)
                    {
                        sbrMessage.Append("No Owner information present.");
                    }
                    else
                    {
                        if ((SecurityDescriptor.ControlFlags & ControlFlags.OwnerDefaulted) != 0)
                        {
                            sbrMessage.Append("Owner value obtained from default.");
                        }

                        sbrMessage.AppendFormat("Owner={0}", SecurityDescriptor.Owner.Value);
                    }

                    if (SecurityDescriptor.Group == null)
                    {
                        sbrMessage.Append(", No Group information present.");
                    }
                    else
                    {
                        if ((SecurityDescriptor.ControlFlags & ControlFlags.GroupDefaulted) != 0)
                        {
                            sbrMessage.Append(", Group value obtained from default.");
                        }
                        sbrMessage.AppendFormat(", Group={0}", SecurityDescriptor.Group.Value);
                    }

                    sbrMessage.Append(nl);
                    sbrMessage.Append(nl);
                    // .... DACL - File Permissions
                    if (SecurityDescriptor.DiscretionaryAcl == null)
                    {
                        sbrMessage.Append("No file permissions (DACL) present.");
                    }
                    else
                    {
                        sbrMessage.Append("File Permissions (DACL): ");
                        if ((SecurityDescriptor.ControlFlags & ControlFlags.DiscretionaryAclDefaulted) != 0)
                        {
                            sbrMessage.Append("DACL values obtained from defaults. ");
                        }
                        sbrMessage.Append(TraceACL(SecurityDescriptor.DiscretionaryAcl));
                    }
                    sbrMessage.Append(nl);
                    sbrMessage.Append(nl);
                    // ...SACL is Auditing
                    if (SecurityDescriptor.SystemAcl == null)
                    {
                        sbrMessage.Append("No auditing (SACL) values present.");
                    }
                    else
                    {
                        sbrMessage.Append("Auditing (SACL) Values:");
                        if ((SecurityDescriptor.ControlFlags & ControlFlags.SystemAclDefaulted) != 0)
                        {
                            sbrMessage.Append("SACL values obtained from defaults. ");
                        }
                        sbrMessage.Append(TraceACL(SecurityDescriptor.SystemAcl));
                    }
                }

                // The result is built fully in memory. An exception from a descriptor member is
                // rethrown unchanged.
                return sbrMessage.ToString();
            }
            catch (Exception) 
            {
                throw;
            }
            finally
            {
                sMessage = sbrMessage.ToString();
            }
        }

        /// <summary>
        /// Pairs an access mask bit pattern with its display name.
        /// </summary>
        private class ACEFlagName
        {
            /// <summary>
            /// Bit pattern to test against an AccessMask. An entry with several bits matches only
            /// when all of its bits are set.
            /// </summary>
            public int ACEFlag { get; set; }
            public string FlagName { get; set; }
            public ACEFlagName(int flags, string description)
            {
                ACEFlag = flags;
                FlagName = description;
                return;
            }
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa374868(v=vs.85).aspx
        /// Lists each ACE of the ACL with its identity, type, flags and the names of the access rights
        /// contained in its AccessMask.
        /// </summary>
        private static string TraceACL(CommonAcl Acl)
        {
            var sb = new StringBuilder(1024);

            // Composite entries such as FILE_GENERIC_READ sit next to the single bits. A mask that
            // contains all of a composite's bits prints the composite name and each of its
            // single-bit names.
            var ACLFlags = new ACEFlagName[]
            {
               // DataFlags; raw flags for dirs are a little different - more fine grained
               new ACEFlagName(0x00000001, "file: FILE_READ_DATA, dir: FILE_LIST_DIRECTORY"),
               new ACEFlagName(0x00000002, "file: FILE_WRITE_DATA, dir: FILE_ADD_FILE"),
               new ACEFlagName(0x00000004, "file: FILE_APPEND_DATA, dir: FILE_ADD_SUBDIRECTORY"),
               new ACEFlagName(0x00000008, "FILE_READ_EA"),
               new ACEFlagName(0x00000010, "FILE_WRITE_EA"),
               new ACEFlagName(0x00000020, "file: FILE_EXECUTE, dir: FILE_TRAVERSE"),
               new ACEFlagName(0x00000040, "FILE_DELETE_CHILD"),
               new ACEFlagName(0x00000080, "FILE_READ_ATTRIBUTES"),
               new ACEFlagName(0x00000100, "FILE_WRITE_ATTRIBUTES"),
                
               new ACEFlagName(0x00000200, "unknown 0200"), // exists on some ACEs
               new ACEFlagName(0x00000400, "unknown 0400"), // no values observed
               new ACEFlagName(0x00000800, "unknown 0800"), // no values observed
               new ACEFlagName(0x00001000, "unknown 1000"), // no values observed
                
               new ACEFlagName(0x00002000, "unknown 2000"), // exists on some ACEs
               new ACEFlagName(0x00004000, "unknown 4000"), // always seems present, never observered without the bit
               new ACEFlagName(0x00008000, "unknown 8000"), // no values observed
                
               new ACEFlagName(0x001F01FF, "FILE_ALL_ACCESS"),
               new ACEFlagName(0x00120089, "FILE_GENERIC_READ"),
               new ACEFlagName(0x00120116, "FILE_GENERIC_WRITE"),
               new ACEFlagName(0x001200A0, "FILE_GENERIC_EXECUTE"),
                
               new ACEFlagName(0x00010000, "DELETE"),
               new ACEFlagName(0x00020000, "READ_CONTROL"),
               new ACEFlagName(0x00040000, "WRITE_DAC"),
               new ACEFlagName(0x00080000, "WRITE_OWNER"),
               new ACEFlagName(0x00100000, "SYNCHRONIZE"),
               new ACEFlagName(0x00200000, "unknown 00200000"), // exists on some ACEs
               new ACEFlagName(0x00400000, "unknown 00400000"), // no values observed
               new ACEFlagName(0x00800000, "unknown 00800000"), // no values observed
                
               new ACEFlagName(0x01000000, "ACCESS_SYSTEM_SECURITY"),
               new ACEFlagName(0x02000000, "MAXIMUM_ALLOWED"),
               new ACEFlagName(0x04000000, "unknown 04000000"), // no values observed
               new ACEFlagName(0x08000000, "unknown 08000000"), // no values observed
                
               new ACEFlagName(0x10000000, "GENERIC_ALL"),
               new ACEFlagName(0x20000000, "GENERIC_EXECUTE"),
               new ACEFlagName(0x40000000, "GENERIC_WRITE"),
               new ACEFlagName(int.MinValue, "GENERIC_READ"),
                
               new ACEFlagName(0x0000FFFF, "SPECIFIC_RIGHTS_ALL"),
               new ACEFlagName(0x000F0000, "STANDARD_RIGHTS_REQUIRED"),
               new ACEFlagName(0x001F0000, "STANDARD_RIGHTS_ALL"),
            };

            // iterate the ACE entries
            for (int iIdx = 0; iIdx < Acl.Count; iIdx++)
            {
                // Every ACE must be a CommonAce, or the cast throws InvalidCastException.
                CommonAce Ace = (CommonAce)Acl[iIdx];
                string strAccessType = string.Empty;
                string strIdentity = string.Empty;

                switch (Ace.AceType)
                {
                    case AceType.AccessAllowed:
                        strAccessType = "Access Allowed";
                        break;
                    case AceType.AccessDenied:
                        strAccessType = "Access Denied";
                        break;
                    case AceType.SystemAudit:
                        strAccessType = "Auditing";
                        break;
                    case AceType.SystemAlarm:
                        strAccessType = "SYSTEM_ALARM_ACE_TYPE";
                        break;
                    case AceType.AccessAllowedCompound:
                        strAccessType = "ACCESS_ALLOWED_COMPOUND_ACE_TYPE";
                        break;
                    case AceType.AccessAllowedObject:
                        strAccessType = "Object Access Allowed";
                        break;
                    case AceType.AccessDeniedObject:
                        strAccessType = "Object Access Denied";
                        break;
                    case AceType.SystemAuditObject:
                        strAccessType = "Object Auditing";
                        break;
                    case AceType.SystemAlarmObject:
                        strAccessType = "SYSTEM_ALARM_OBJECT_ACE_TYPE";
                        break;
                    default:
                        strAccessType = "Unrecognized ACE Type";
                        break;
                } // switch

                // --- Get the user name
                strIdentity = Ace.SecurityIdentifier.Value;

                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0}: {1}", strIdentity, strAccessType);

                // --- Flags
                sb.AppendFormat(", PropagationFlags={0}, AuditFlags={1}", Ace.PropagationFlags.ToString(), Ace.AuditFlags.ToString());
                sb.Append(Environment.NewLine);
                sb.AppendFormat("AccessMask=0x{0:x}, AceFlags={1}", Ace.AccessMask, Ace.AceFlags);

                // iterate the file rights and output them
                sb.Append(Environment.NewLine);
                sb.Append("    ");

                // A zero mask gets an empty indented line and no trimming.
                if (Ace.AccessMask != 0)
                {
                    for (int iIdx2 = 0; iIdx2 < ACLFlags.Count(); iIdx2++) 
                    {
                        // check the flag
                        if ((int)ACLFlags[iIdx2].ACEFlag == (ACLFlags[iIdx2].ACEFlag & Ace.AccessMask))
                        {
                            // add the text
                            sb.Append(ACLFlags[iIdx2].FlagName);
                            sb.Append(", ");
                        } 
                    }

                    // This removes the trailing ", ". Every one of the 32 single bits has its own
                    // table entry, so any nonzero mask matches at least one name and the text
                    // always ends in ", " here.
                    sb.Length = sb.Length - 2; 
                } // if (Ace.AccessMask != 0)
            } // for each ACE

            return sb.ToString();
        }
    } // class MELRADEXSecurityDescriptor
}
