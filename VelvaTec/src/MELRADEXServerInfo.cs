using Microsoft.Win32.SafeHandles;
using RDCInterop;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using static LandaRia.SPIBase;
using static SPIStdBaseWLib.SPIBaseW;
using static SPIStdEnumLib.SPIEnums;
using static SPIStdEnumLib.WinAPIs;
using static SPIBaseSource;

namespace VelvaTec
{
  /// <summary>
  /// Holds information about a remote server. 
  /// </summary>
  /// <remarks>Fields that are only valid on a server are marked with "Valid on servers".</remarks>
  /// <seealso cref="VelvaTec.IOHelper"/>
  public class MELRADEXServerInfo
  {
    private const string ModuleName = "MELRADEXServerInfo";
    private int m_LastError = 0;
    private ServerInfo m_SvrInfo;
    private string m_ServerName = string.Empty;

    /// <summary>
    /// Win32 Error code. Zero or positive numbers are Win32 error codes.
    /// </summary>
    public int ErrorCode
    {
      get { return m_LastError; }
    }

    /// <summary>
    /// Information about a specific server. 
    /// </summary>
    public ServerInfo ServerInfo
    {
      get { return m_SvrInfo; }
    }

    /// <summary>
    /// Name of the server that we want information about. 
    /// </summary>
    public string ServerName
    {
      get { return m_ServerName; }

      set
      {
        NETRESOURCE R = new NETRESOURCE();
        NETRESOURCE Parent = new NETRESOURCE();
        int Len = 0;
        IntPtr Buffer = IntPtr.Zero;
        int Err = 0;
        NETINFOSTRUCT NetInfoStruct = new NETINFOSTRUCT(); 

        string CurProvider = System.String.Empty;
        string DomainName = System.String.Empty;
        int MELRADEXLogId = 0;

        try
        {
          MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.ServerName_Set", EnterExitTraceLevels.Medium);

          SetLastError(0);
          m_LastError = 0;
          m_SvrInfo = new ServerInfo();
          m_SvrInfo.Flags = ServerInfo.SPIServerInfoFlags.MELRADEX_Server_Info_Flag_IsServer;

          // Prefix it with \\
          if (string.IsNullOrEmpty(value))
            m_ServerName = MachineName.LocalMachine.ComputerName;
          else
            m_ServerName = value;

          // Add back the double backslashes. 
          if (!m_ServerName.StartsWith("\\\\"))
            m_ServerName = "\\\\" + m_ServerName;

          // The server name is passed down without the \\ at the beginning. 
          m_SvrInfo.ServerName = m_ServerName.Substring(2);

          // See if we have the domain name at the end of the value. 
          if ((m_ServerName ?? "").Length > 33)
          {
            int PDot = m_ServerName.IndexOf('.');
            if (PDot > 0)
              m_SvrInfo.ServerName = m_ServerName.Substring(2, (PDot - 2));
          }
          #region "Get machines domain and network info using Win32 API call"

          //Use NETRESOURCE to hold information about the resource
          //First populate that structure
          R.dwScope = 0; //This will return all the connected resources. 
          R.dwType = 1; //we want this to be a disk resource
          R.dwDisplayType = 0;
          R.dwUsage = 0;
          R.lpLocalName = null;
          R.lpRemoteName = m_ServerName;
          R.lpComment = null;
          R.lpProvider = null;

          // Alloc a block for the data structure that we are going to pass to the api. 
          // We are going to keep growing it as needed. 
          Len = 1024;
          bool RetryError = false;
          bool RetryApi = false;
          IntPtr FirstParentAt = IntPtr.Zero;
          // First call to the API will return the name of the Parent resource so we execute this once
          do
          {
            RetryApi = false;
            Buffer = IOHelper.g_cBaseW.MELRADEX_MemoryAllocate(Len);

            // Get the information on the resource and then get the information on the parent.
            // If we are on a server this call fails but we can still get the machine and/or domain names. 
            Err = WNetGetResourceInformation(ref R, Buffer, ref Len, ref FirstParentAt);
            if (Err == 0)
            {
              Parent = (NETRESOURCE)Marshal.PtrToStructure(Buffer, typeof(NETRESOURCE));
              // The continue jumps to the while test, and RetryApi is false here, so the loop
              // ends; a parent with no remote name leaves DomainName and CurProvider empty.
              if (string.IsNullOrEmpty(Parent.lpRemoteName))
                continue;
            }
            else
            {
              m_LastError = Err;
              // Both codes mean the buffer was too small and Len now holds the size the API asked
              // for, so the buffer is freed and reallocated at that size on the next pass; any
              // other code ends the loop and skips the parent walk.
              if ((m_LastError == 234) || (m_LastError == 2123))
              {
                IOHelper.g_cBaseW.MELRADEX_MemoryFree(ref Buffer);
                RetryApi = true;
              }
              else
              {
                if (cSPI.cSPILog.LogIsActive)
                  cSPI.cSPILog.InsertMsg($"Error={m_LastError} from WNetGetResourceInformation for server={m_SvrInfo.ServerName}.", true, true);

                RetryError = true;
              }
            }
          } while (RetryApi);

          // Get the machines domain and network info from the NETRESOURCE structure. 
          if (!RetryError)
          {
            // Go thru the parents of this structure to get the domain name and the provider name. 
            do
            {
              RetryApi = false;
              // The parent walk reuses the buffer and Len left by the first call, so the buffer
              // must not be freed between the two loops.
              Err = WNetGetResourceParent(ref Parent, Buffer, ref Len);
              if (Err == 0)
              {
                NETRESOURCE PParent = new NETRESOURCE();
                PParent = (NETRESOURCE)Marshal.PtrToStructure(Buffer, typeof(NETRESOURCE));
                if (!string.IsNullOrEmpty(PParent.lpRemoteName))
                  DomainName = PParent.lpRemoteName;

                if (!string.IsNullOrEmpty(PParent.lpProvider))
                  CurProvider = PParent.lpProvider;
              }
              else
              {
                m_LastError = Err;

                //Free the buffer and reassign it with new length
                IOHelper.g_cBaseW.MELRADEX_MemoryFree(ref Buffer);

                if ((Err == 234) || (Err == 2123))
                {
                  // Allocate the memory. 
                  Buffer = IOHelper.g_cBaseW.MELRADEX_MemoryAllocate(Len);
                  RetryApi = true;
                }

                if (cSPI.cSPILog.LogIsActive)
                  cSPI.cSPILog.InsertMsg($"Error={m_LastError} from WNetGetResourceParent for server={Parent.lpRemoteName}.", true, true);
              }
            } while (RetryApi);
          }

          // We don't know if this came from the registry or from a ServerInfo structure, so save it for use in network operations. 
          m_SvrInfo.DomainName = DomainName;
          m_SvrInfo.Provider = CurProvider;

          //After the call succedded, inspect various properties in the NETINFOSTRUCT structure
          NetInfoStruct.cbStructure = Marshal.SizeOf(NetInfoStruct);
          NetInfoStruct.dwProviderVersion = 0;
          NetInfoStruct.dwStatus = 0;
          NetInfoStruct.dwCharacteristics = 0;
          NetInfoStruct.dwHandle = 0;
          NetInfoStruct.wNetType = 0;
          NetInfoStruct.dwPrinters = 0;
          NetInfoStruct.dwDrives = 0;
          // Set it back to what the interface of the C++ version had before. 
          NetInfoStruct.cbStructure = 32;
          Err = WNetGetNetworkInformation(CurProvider, ref NetInfoStruct);
          if (Err != 0)
          {
            m_SvrInfo.NetType = 0;
            m_SvrInfo.ProviderVersion = 0;

            if (cSPI.cSPILog.LogIsActive)
              cSPI.cSPILog.InsertMsg($"WNetGetNetworkInformation Error={Err}, ProviderNm={CurProvider}" + Environment.NewLine + NetInfoStruct.ToString(), true, true);
          }
          else
          {
            // The network type is moved into the high word, so a wNetType of 0x0002 is stored as
            // 0x00020000.
            m_SvrInfo.NetType = (NetInfoStruct.wNetType << 16);
            m_SvrInfo.ProviderVersion = NetInfoStruct.dwProviderVersion;
          }
          // Any error left by the lookups above is dropped here, so ErrorCode only reflects what
          // GetServerInfoNT reports.
          m_LastError = 0; // This call may fail on a server so always clear the error. 
          #endregion
          GetServerInfoNT();

          // Make sure that the machine flag is correctly set. 
          if (!SPIBase.IsServer)
            m_SvrInfo.Flags &= ~ServerInfo.SPIServerInfoFlags.MELRADEX_Server_Info_Flag_IsServer;
        }
        catch (Exception e)
        {
          SPI_AssertErrAttach(e, "", "");
          throw;
        }
        finally
        {
          // The finally block runs on success and on exceptions, so the ServerInfo always carries
          // the last error code seen.
          m_SvrInfo.ErrorCode = m_LastError;
          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg($"Error={m_SvrInfo.ErrorCode}, Server={m_SvrInfo.ServerName}, Domain={m_SvrInfo.DomainName}, Comment={m_SvrInfo.Comment}, Flags={m_SvrInfo.Flags.ToString()}" + Environment.NewLine
                + $"SV_Type={m_SvrInfo.SV_Type.ToString()}, Version={m_SvrInfo.VersionMajor}.{m_SvrInfo.VersionMinor}, NetType={m_SvrInfo.NetType.ToString()}" + Environment.NewLine
                + $"SID={m_SvrInfo.SID}, PlatformID={m_SvrInfo.PlatformID}, Provider={m_SvrInfo.Provider}, ProviderVersion={m_SvrInfo.ProviderVersion}.", true, true);

          if (Buffer != IntPtr.Zero)
            IOHelper.g_cBaseW.MELRADEX_MemoryFree(ref Buffer);

          cSPI.SPIExit(MELRADEXLogId);
        }
      }
    }

    /// <summary>
    /// Enables and disables privileges for a specific system (server). 
    /// All privileges that are not enabled are removed by this method from the Privileges parameter
    /// so that the caller will only enable those which have worked. 
    /// </summary>
    /// <param name="Privileges">Privileges to enable and disable.</param>
    /// <param name="ServerName">Name of server to operate on (zero/empty string for current system).</param>
    /// <returns>True on success, False on failure.</returns>
    public bool EnablePrivileges(ref TokenPrivileges Privileges, string ServerName)
    {
      // Each requested privilege is tried on its own, and a failed one is cleared from Privileges
      // so the caller is left with only the bits that were enabled; a true result means none
      // failed.
      var RetVal = false;
      int MELRADEXLogId = 0;
      bool FoundErrors = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.EnablePrivileges", EnterExitTraceLevels.Medium);

        if ((Privileges & TokenPrivileges.SE_ASSIGNPRIMARYTOKEN_PRIVILEGE) == TokenPrivileges.SE_ASSIGNPRIMARYTOKEN_PRIVILEGE)
          if (!EnablePrivilege("SeAssignPrimaryTokenPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_ASSIGNPRIMARYTOKEN_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_AUDIT_PRIVILEGE) == TokenPrivileges.SE_AUDIT_PRIVILEGE)
          if (!EnablePrivilege("SeAuditPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_AUDIT_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_BACKUP_PRIVILEGE) == TokenPrivileges.SE_BACKUP_PRIVILEGE)
          if (!EnablePrivilege("SeBackupPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_BACKUP_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_CHANGE_NOTIFY_PRIVILEGE) == TokenPrivileges.SE_CHANGE_NOTIFY_PRIVILEGE)
          if (!EnablePrivilege("SeChangeNotifyPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_CHANGE_NOTIFY_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_CREATE_PAGEFILE_PRIVILEGE) == TokenPrivileges.SE_CREATE_PAGEFILE_PRIVILEGE)
          if (!EnablePrivilege("SeCreatePagefilePrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_CREATE_PAGEFILE_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_CREATE_PERMANENT_PRIVILEGE) == TokenPrivileges.SE_CREATE_PERMANENT_PRIVILEGE)
          if (!EnablePrivilege("SeCreatePermanentPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_CREATE_PERMANENT_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_CREATE_TOKEN_PRIVILEGE) == TokenPrivileges.SE_CREATE_TOKEN_PRIVILEGE)
          if (!EnablePrivilege("SeCreateTokenPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_CREATE_TOKEN_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_DEBUG_PRIVILEGE) == TokenPrivileges.SE_DEBUG_PRIVILEGE)
          if (!EnablePrivilege("SeDebugPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_DEBUG_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_INC_BASE_PRIORITY_PRIVILEGE) == TokenPrivileges.SE_INC_BASE_PRIORITY_PRIVILEGE)
          if (!EnablePrivilege("SeIncreaseBasePriorityPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_INC_BASE_PRIORITY_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_INCREASE_QUOTA_PRIVILEGE) == TokenPrivileges.SE_INCREASE_QUOTA_PRIVILEGE)
          if (!EnablePrivilege("SeIncreaseQuotaPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_INCREASE_QUOTA_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_LOAD_DRIVER_PRIVILEGE) == TokenPrivileges.SE_LOAD_DRIVER_PRIVILEGE)
          if (!EnablePrivilege("SeLoadDriverPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_LOAD_DRIVER_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_LOCK_MEMORY_PRIVILEGE) == TokenPrivileges.SE_LOCK_MEMORY_PRIVILEGE)
          if (!EnablePrivilege("SeLockMemoryPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_LOCK_MEMORY_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_MACHINE_ACCOUNT_PRIVILEGE) == TokenPrivileges.SE_MACHINE_ACCOUNT_PRIVILEGE)
          if (!EnablePrivilege("SeMachineAccountPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_MACHINE_ACCOUNT_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_PROF_SINGLE_PROCESS_PRIVILEGE) == TokenPrivileges.SE_PROF_SINGLE_PROCESS_PRIVILEGE)
          if (!EnablePrivilege("SeProfileSingleProcessPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_PROF_SINGLE_PROCESS_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_REMOTE_SHUTDOWN_PRIVILEGE) == TokenPrivileges.SE_REMOTE_SHUTDOWN_PRIVILEGE)
          if (!EnablePrivilege("SeRemoteShutdownPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_REMOTE_SHUTDOWN_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_RESTORE_PRIVILEGE) == TokenPrivileges.SE_RESTORE_PRIVILEGE)
          if (!EnablePrivilege("SeRestorePrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_RESTORE_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_SECURITY_PRIVILEGE) == TokenPrivileges.SE_SECURITY_PRIVILEGE)
          if (!EnablePrivilege("SeSecurityPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_SECURITY_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_SHUTDOWN_PRIVILEGE) == TokenPrivileges.SE_SHUTDOWN_PRIVILEGE)
          if (!EnablePrivilege("SeShutdownPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_SHUTDOWN_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_SYSTEM_ENVIRONMENT_PRIVILEGE) == TokenPrivileges.SE_SYSTEM_ENVIRONMENT_PRIVILEGE)
          if (!EnablePrivilege("SeSystemEnvironmentPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_SYSTEM_ENVIRONMENT_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_SYSTEM_PROFILE_PRIVILEGE) == TokenPrivileges.SE_SYSTEM_PROFILE_PRIVILEGE)
          if (!EnablePrivilege("SeSystemProfilePrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_SYSTEM_PROFILE_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_SYSTEMTIME_PRIVILEGE) == TokenPrivileges.SE_SYSTEMTIME_PRIVILEGE)
          if (!EnablePrivilege("SeSystemtimePrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_SYSTEMTIME_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_TAKE_OWNERSHIP_PRIVILEGE) == TokenPrivileges.SE_TAKE_OWNERSHIP_PRIVILEGE)
          if (!EnablePrivilege("SeTakeOwnershipPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_TAKE_OWNERSHIP_PRIVILEGE;
            FoundErrors = true;
          }
        if ((Privileges & TokenPrivileges.SE_UNSOLICITED_INPUT_PRIVILEGE) == TokenPrivileges.SE_UNSOLICITED_INPUT_PRIVILEGE)
          if (!EnablePrivilege("SeUnsolicitedInputPrivilege", ServerName))
          {
            Privileges = Privileges & ~TokenPrivileges.SE_UNSOLICITED_INPUT_PRIVILEGE;
            FoundErrors = true;
          }
      }
      catch (Exception e)
      {
        FoundErrors = true;
        SPI_AssertErrAttach(e, "", "");
        throw;
      }
      finally
      {
        // FoundErrors is set before the rethrow, so the result is false whenever an exception
        // escapes, although the caller then sees the exception and not the value.
        RetVal = !FoundErrors;
        cSPI.SPIExit(MELRADEXLogId);
      }

      return RetVal;
    }

    // Can also lookup previleges on remote systems. 
    // https://msdn.microsoft.com/en-us/library/windows/desktop/bb530716(v=vs.85).aspx
    private bool EnablePrivilege(string PrivilegeName, string ServerName)
    {
      bool RetVal = false;
      int MELRADEXLogId = 0;
      IntPtr localTokenHandle = IntPtr.Zero;
      TOKEN_PRIVILEGES Privs = new TOKEN_PRIVILEGES();
      int AddRet = 0;

      RetVal = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.EnablePrivilege", EnterExitTraceLevels.Medium);

        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg($"Enabling privilege {PrivilegeName} on {ServerName}", true, true);

        //Get a token for this process.
        if (!OpenThreadToken(GetCurrentThread(), (int)(TokenAccessFlags.TOKEN_QUERY | TokenAccessFlags.TOKEN_ADJUST_PRIVILEGES), true, ref localTokenHandle))
        {
          AddRet = Marshal.GetLastWin32Error();
          if (AddRet != 1008)
          {
            // The exception is built to record the error and is not thrown; the negated code keeps
            // Win32 errors negative in the exception number.
            SPIException E = new SPIException(cSPI, "Unable to enable privilege. Error on OpenThreadToken. ", ((AddRet < 0) ? AddRet : 0 - AddRet));
            goto EndOfProc;
          }
          else
          {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, (int)(TokenAccessFlags.TOKEN_QUERY | TokenAccessFlags.TOKEN_ADJUST_PRIVILEGES), ref localTokenHandle))
            {
              AddRet = Marshal.GetLastWin32Error();
              SPIException E = new SPIException(cSPI, "Unable to enable privilege. Error on OpenProcessToken. ", ((AddRet < 0) ? AddRet : 0 - AddRet));
              goto EndOfProc;
            }
          }
        }

        if (!LookupPrivilegeValue(ServerName, PrivilegeName, ref Privs.TheLuid))
        {
          AddRet = Marshal.GetLastWin32Error();
          SPIException E = new SPIException(cSPI, "Unable to enable privilege. Error on LookupPrivilegeValue. ", ((AddRet < 0) ? AddRet : 0 - AddRet));
          goto EndOfProc;
        }

        Privs.PrivilegeCount = 1;
        Privs.Attributes = SE_PRIVILEGE_ENABLED;

        SetLastError(0);

        // This methods returns a value that indicates that the function succeeded, but does not indicate whether the method enabled all privileges 
        // it was supplied. Applications that need to determine whether the method actually succeeded must test the value returned in the pvoid
        // parameter of the method even if the return value is TRUE and If the function succeeds, the return value is TRUE even if there is no 
        // Usually a value of 1300 is returned from the last error call which means it was not able to assign all privileges. 
        AdjustTokenPrivileges(localTokenHandle, false, ref Privs, 0, IntPtr.Zero, IntPtr.Zero);

        // Anything other than zero is not success, but it is not fair to fail it when other privileges are needed for a task.
        AddRet = Marshal.GetLastWin32Error();
        if (AddRet != 0)
        {
          SPIException E = new SPIException(cSPI, "Unable to enable privilege. Error on AdjustTokenPrivileges. ", ((AddRet < 0) ? AddRet : 0 - AddRet));
          goto EndOfProc;
        }

        RetVal = true;
      }
      catch (Exception e)
      {
        SPI_AssertErrAttach(e, "", "");
        throw;
      }
      finally
      {
        // The token handle is closed in finally so that the goto exits above do not leak it.
        if (localTokenHandle != IntPtr.Zero)
          CloseHandle(localTokenHandle);

        cSPI.SPIExit(MELRADEXLogId);
      }

EndOfProc: ;
      return RetVal;
    }

    /// <summary>
    /// Try to close a file that the caller does not normally have privileges to close.
    /// How it finds the file depends on the value of the input FilePath.
    /// if FilePath is not a UNC and it is not within a UNC, it may not be able to close the file. 
    /// </summary>
    /// <param name="ForceClosed">This parameter contains the how it should look for the file and the files that were found. </param>
    /// <returns>True on success, false on failure.</returns>
    public bool CloseOpenFile(SPIForceClose ForceClosed)
    {
      var RetVal = false;
      int MELRADEXLogId = 0;
      MELRADEXPathInfo CurDir = null;

      RetVal = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.CloseOpenFile", EnterExitTraceLevels.Medium);

        // The count is reset so it only covers files closed by this call, across both the
        // long-name and short-name passes.
        ForceClosed.FilesClosed = 0;

        // The CurDir is a MELRADEXPathInfo object that is created to hold the information about the file.
        CurDir = new MELRADEXPathInfo(IOHelper.g_cBaseW.MELRADEX_UNCPath(ForceClosed.FilePath), false, false, 0, false, 0, "");
        // Assigning ServerName runs the full server lookup in the setter, which fills the SV_Type
        // that IsNt tests next.
        ServerName = CurDir.ServerName();

        if (!(IsNt() && (Environment.OSVersion.Platform == PlatformID.Win32NT)))
        {
          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg("Windows NT/2000 or lager is required to force a file closed for another user.", true, true);
          goto EndOfProc;
        }

        if (ForceCloseOnWindows(ForceClosed, CurDir))
        {
          // The first thing that we do is try to close the test file. 
          // First, we should check  getting the short name. 
          // A alternate name that the file may have must come from the Users profile. If it is a UNC or if it is network mapped we may never see it otherwise. 
          StringBuilder ShortPath = new StringBuilder(255);
          // The file is tried again under its 8.3 short name because an open handle may be listed
          // by that name; if no short name is returned, or it matches the long name, the first
          // pass is final.
          if (GetShortPathName(CurDir.FullPath, ShortPath, 255) > 0)
          {
            // Try it now that we have a different name, but the same thing. 
            var ShortPi = new MELRADEXPathInfo(ShortPath.ToString(), false, false, 0, false, 0, "");
            if ((string.Compare(ShortPi.FullPath, CurDir.FullPath, true)) == 0)
            {
              // Yes, they are the same. 
              RetVal = true;
            }
            else
            {
              if (ForceCloseOnWindows(ForceClosed, ShortPi))
                RetVal = true;
            }
          }
          else
            RetVal = true;
        }
      }
      catch (Exception e)
      {
        SPI_AssertErrAttach(e, "", "");
        throw;
      }
      finally
      {
        // The user does not have a problem with files that are coded to close, but cannot. 
        if ((!RetVal) && (m_LastError == 0))
          m_LastError = (int)APIErrors.ERROR_INVALID_HANDLE;

        ForceClosed.ErrorCode = m_LastError;

        cSPI.SPIExit(MELRADEXLogId);
      }

EndOfProc: ;

      return RetVal;
    }

    private bool ForceCloseOnWindows(SPIForceClose ForceClosed, MELRADEXPathInfo PathInfo)
    {
      bool RetVal = false;
      int MELRADEXLogId = 0;
      string SharedRoot = null;
      IntPtr BufShare = IntPtr.Zero;
      int NetRetVal = 0;
      IntPtr enumHandle = IntPtr.Zero;
      int EntriesRead = 0, TotalEntries = 0;
      RetVal = false;

      try
      {
         MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.ForceCloseOnWindows", EnterExitTraceLevels.Medium);

         SharedRoot = PathInfo.DriveOrShare() + PathInfo.Directory;

        if (PathInfo.IsUNC)
        {
          // The share name is cut out of the \\server\share prefix by skipping the server name
          // plus three separator characters, and the share's local path replaces that prefix,
          // because NetFileEnum reports paths as they are on the server.
          NetRetVal = NetShareGetInfo(PathInfo.ServerName(true), PathInfo.DriveOrShare().Substring(PathInfo.ServerName().Length + 3), 2, ref BufShare);
          if (NetRetVal != 0)
          {
            goto EndOfProc;
          }

          SHARE_INFO_2 ShInfo = (SHARE_INFO_2)Marshal.PtrToStructure(BufShare, typeof(SHARE_INFO_2));
          SharedRoot = ShInfo.shi2_path + PathInfo.Directory;
        }

        // Trailing backslashes are removed so the length used below lands on the separator before
        // the file name, for example C:\Data\ becomes C:\Data and the name starts at offset 8.
        SharedRoot = SharedRoot.TrimEnd(new[] { '\\' });

        // A preferred maximum length of -1 asks for all entries in one buffer, so no resume handle
        // is needed.
        NetRetVal = NetFileEnum(PathInfo.ServerName(true), SharedRoot, null, 3, ref enumHandle, -1, ref EntriesRead, ref TotalEntries, IntPtr.Zero);
        if (NetRetVal != 0)
        {
          goto EndOfProc;
        }

        // Loop through the entries; process results. NOTE: Even if the specific file is not found, if this succeeds it is a success. 
        IntPtr iter = enumHandle;

        FILE_INFO_3 NetFile = new FILE_INFO_3();
        for (int i = 1; i <= EntriesRead; i += 1)
        {
          NetFile = (FILE_INFO_3)Marshal.PtrToStructure(iter, typeof(FILE_INFO_3));
          // Only entries longer than the root can hold a file name; the comparison skips the root
          // plus one separator and ignores case.
          if (NetFile.fi3_pathname.Length > SharedRoot.Length)
            if ((string.Compare(NetFile.fi3_pathname.Substring(SharedRoot.Length + 1), PathInfo.FileNameAndExt, true)) == 0)
            {
              NetRetVal = NetFileClose(PathInfo.ServerName(), NetFile.fi3_id);
              if (NetRetVal == 0)
                ForceClosed.FilesClosed += 1;
              else
                goto EndOfProc;
            }

          // The entries sit back to back in one buffer, so the pointer moves forward by the size
          // of one FILE_INFO_3.
          iter += Marshal.SizeOf(NetFile);
        }

        // This worked, but sometimes it is accepted on the server but still open.
        RetVal = true;
      }
      catch (Exception e)
      {
        SPI_AssertErrAttach(e, "", "");
        throw;
      }
      finally
      {
        // The last NetApi result is stored even on success, which overwrites any code set by an
        // earlier pass.
        ForceClosed.ErrorCode = NetRetVal;

        if (BufShare != IntPtr.Zero)
          NetApiBufferFree(BufShare);

        if (enumHandle != IntPtr.Zero)
          NetApiBufferFree(enumHandle);

        cSPI.SPIExit(MELRADEXLogId);
      }

EndOfProc: ;

      return RetVal;
    }

    private bool GetServerInfoNT()
    {
      var RetVal = false;
      int MELRADEXLogId = 0;
      IntPtr BufPtr = IntPtr.Zero;
      IntPtr psidhPtr = IntPtr.Zero;
      int Err = 0;

      RetVal = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.GetServerInfoNT", EnterExitTraceLevels.Medium);

        SetLastError(0);
        m_LastError = 0;

        m_SvrInfo.SID = string.Empty;

        //Attempt to query remote server operating system versioning
        Err = NetServerGetInfo(m_ServerName, 101, ref BufPtr);
        if (Err != 0)
        {
          m_LastError = Err;

          // This error indicates that the query to the server would not return anything. 
          // "The name specified is no longer being shared." // WN_NO_MORE_ENTRIES
          // When the server is forced off this will happen by design.
          // Only report it at the critical level. 

          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg($"NetServerGetInfo m_LastError={m_LastError:n0} 0x{m_LastError:x} {DecodeAPIError(m_LastError)}", true, true);

          // This happens on Workstations only and if not corrected will result in the Operating System not being identified
          if (m_SvrInfo.ServerName.Equals(MachineName.LocalMachine.ComputerName, StringComparison.InvariantCultureIgnoreCase))
          {
            // For the local machine the query is repeated with a null server name; if that also
            // fails, the version and type come from the running process's own OS information
            // instead.
            m_LastError = 0;
            Err = NetServerGetInfo(null, 101, ref BufPtr);
            if (Err != 0)
            {
              m_LastError = Err;
              if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg($"NetServerGetInfo m_LastError={m_LastError:n0} 0x{m_LastError:x} {DecodeAPIError(m_LastError)}", true, true);

              OperatingSystem OS = Environment.OSVersion;
              m_SvrInfo.PlatformID = (int)OS.Platform;
              m_SvrInfo.VersionMajor = OS.Version.Major;
              m_SvrInfo.VersionMinor = OS.Version.Minor;

              // Check to see what type of computer it is. 
              if (IOHelper.g_cBaseW.IsWorkstation)
                m_SvrInfo.SV_Type = SV_101_TYPES.SV_TYPE_NT;
              else
                m_SvrInfo.SV_Type = SV_101_TYPES.SV_TYPE_SERVER_NT;
            }
          }
        }

        //Validate the result buffer is not NULL and can be read
        if (Err == 0)
        {
          // Read the buffer into predefined struct
          SERVER_INFO_101 ServerInfo = new SERVER_INFO_101();
          ServerInfo = (SERVER_INFO_101)Marshal.PtrToStructure(BufPtr, typeof(SERVER_INFO_101));

          //Extract and store operating system versioning and type
          m_SvrInfo.PlatformID = ServerInfo.sv101_platform_id;
          m_SvrInfo.VersionMajor = ServerInfo.sv101_version_major;
          m_SvrInfo.VersionMinor = ServerInfo.sv101_version_minor;
          m_SvrInfo.SV_Type = (SV_101_TYPES)ServerInfo.sv101_type;
          m_SvrInfo.Comment = ServerInfo.sv101_comment;
        }

        //Lookup account SID
        string ServerWithoutSlash = m_ServerName.Substring(2);

        // The SID buffer is 128 bytes and the domain buffer 255 characters; both sizes are passed
        // by reference and the API may change them.
        int cbSid = 128, cchRefDomainName = 255;
        psidhPtr = IOHelper.g_cBaseW.MELRADEX_MemoryAllocate(cbSid);
        StringBuilder sbRefDomainNamePtr = new StringBuilder(cchRefDomainName);

        SID_NAME_USE sidUse = 0;
        string RefSKU = ServerWithoutSlash;
        if (!LookupAccountName(ServerWithoutSlash, RefSKU, psidhPtr, ref cbSid, sbRefDomainNamePtr, ref cchRefDomainName, ref sidUse))
        {
          m_LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          // 1332 means no account matched the plain name, so the lookup is repeated with a
          // trailing dollar sign, the form used for computer accounts.
          if (m_LastError == 1332)
          {
            if (!LookupAccountName(ServerWithoutSlash, RefSKU + "$", psidhPtr, ref cbSid, sbRefDomainNamePtr, ref cchRefDomainName, ref sidUse))
            {
              m_LastError = Marshal.GetLastWin32Error();
              if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg($"LookupAccountName m_LastError={m_LastError:n0} 0x{m_LastError:x} {DecodeAPIError(m_LastError)}", true, true);
              goto EndOfProc;
            }
            else
            {
              m_LastError = 0;
            }
          }
          else
          {
            if (cSPI.cSPILog.LogIsActive)
              cSPI.cSPILog.InsertMsg($"LookupAccountName m_LastError={m_LastError:n0} 0x{m_LastError:x} {DecodeAPIError(m_LastError)}", true, true);

            goto EndOfProc;
          }
        }
        m_SvrInfo.SIDNameUse = sidUse;

        var Sd = new SecurityIdentifier(psidhPtr);
        m_SvrInfo.SID = Sd.Value;

        RetVal = true;
      }
      catch (Exception e)
      {
        SPI_AssertErrAttach(e, "", "");
        throw;
      }
      finally
      {

        if (psidhPtr != IntPtr.Zero)
          IOHelper.g_cBaseW.MELRADEX_MemoryFree(ref psidhPtr);

        if (IntPtr.Zero != BufPtr)
          NetApiBufferFree(BufPtr);

        cSPI.SPIExit(MELRADEXLogId);
      }

EndOfProc: ;
      return RetVal;
    }

    public bool IsNt()
    {
      var RetVal = false;
      if (m_SvrInfo == null)
        RetVal = false;
      else
        RetVal = (((int)m_SvrInfo.SV_Type & 0x9000) != 0);

      return RetVal;
    }

    /// <summary>
    ///  Connect a user device or server to a network resource (shared folder). 
    /// </summary>
    /// <param name="ResourceName">
    /// Name of the devices of shares to be attached/connected. 
    /// This parameter can be a network name of the form \\machine-name\resource-name 
    /// if the value if not a UNC then it is a local name of the form {Drive:}{:}{\...}.
    /// </param>
    /// <param name="UserId">UserName</param>
    /// <param name="Password">Password for the link and netowrk. </param>
    /// <param name="UserInterface">Interactive indicator. False=the API uses the default values for each parameter that is not supplied. </param>
    /// <returns>True on success, False on failure.</returns>
    public bool Connect(string ResourceName, string UserId = null, string Password = null, bool UserInterface = false)
    {
      bool RetVal = false;
      int MELRADEXLogId = 0;
      string UNCPath = null;
      int RecAdd = 0;
      NETRESOURCE Resource = new NETRESOURCE();
      APIErrors Result = 0;

      RetVal = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.Connect", EnterExitTraceLevels.Medium);

        // The name is lowercased before any use, so the UNC path and the local name passed on are
        // always lowercase.
        ResourceName = ResourceName.ToLowerInvariant();
        UNCPath = IOHelper.g_cBaseW.MELRADEX_UNCPath(ResourceName);

        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg($"ResourceName={ResourceName}, UNCPath={UNCPath}, UserId={UserId}", true, true);

        if (UserInterface)
          RecAdd |= CONNECT_INTERACTIVE;

        // Loop for a couple of times unless we succeed or receive a fatal connection failure. 
        Resource = new NETRESOURCE();
        // At most two attempts are made; only a credential conflict or a missing logon session on
        // the first attempt causes a 2 second wait and a second try, and any other error ends it
        // at once.
        for (int Wait = 1 ; Wait <= 2; Wait += 1)
        {
          // Always connect to the UNC path (servername of ShareOrDevng). 
          Resource.dwScope = (int)SPIEnums.Scope.RESOURCE_GLOBALNET;
          Resource.dwType = (int)SPIEnums.Type.RESOURCETYPE_DISK;
          Resource.dwUsage = (int)SPIEnums.ResourceUsage.RESOURCEUSAGE_CONNECTABLE;
          Resource.dwDisplayType = (int)SPIEnums.ResourceDisplayType.RESOURCEDISPLAYTYPE_SHARE;
          Resource.lpComment = null;
          Resource.lpLocalName = null;
          Resource.lpProvider = null;    // The underlying WNET interface should search for the appropriate provider.  
          Resource.lpRemoteName = UNCPath;    // We can use UNC name here or mapped network name such as "X:/IOHelper"

          // If the input is not a UNC path and is not null or empty, it is a Mapped network drive, name/letter. 
          if (!ResourceName.StartsWith("\\"))
          {
            Resource.lpLocalName = ResourceName;  // This is the mapped network name
            // The redirect flag is added to RecAdd and never removed, but the resource name does
            // not change between attempts, so the flags stay the same on the second try.
            RecAdd |= CONNECT_REDIRECT;
          }

          Result = (APIErrors)WNetAddConnection3(IntPtr.Zero, ref Resource, Password, UserId, RecAdd);
          if (cSPI.cSPILog.LogIsActive)
            cSPI.cSPILog.InsertMsg($"WNetAddConnection3 return code={Result}, (0x{Result:x}) {DecodeAPIError((int)Result)}", true, true);

          // Relating to this article and fix.
          // http://support.microsoft.com/kb/947232/en-us
          // When an interactive logon occurs, in many instances it is only interactive for a few moments and then it logs off.  
          // This causes the connection to go down and the above issue to happen.  To work around this the second Wait was added.  
          // wait a few seconds and try again.  It seems to clear up this issue.
          if (Result == APIErrors.ERROR_CANCELLED)
            goto EndOfProc;

          if (Result == 0)
          {
            // We are connected or this share is already connected/mapped. 
            break;
          }
          else
          {
            if (Wait == 1)
            {
              if ((Result == APIErrors.ERROR_SESSION_CREDENTIAL_CONFLICT) || (Result == APIErrors.ERROR_NO_SUCH_LOGON_SESSION))
                System.Threading.Thread.Sleep(2000);  // Long enough for it to take and to have problems.
              else
              {
                goto EndOfProc;
              }
            }
            else
            {
              goto EndOfProc;
            }
          }
        }

        RetVal = true;
      }
      catch (Exception e)
      {
        SPI_AssertErrAttach(e, "", "");
        // An exception is reported as ERROR_INVALID_DATA and returns false instead of being
        // rethrown.
        Result = APIErrors.ERROR_INVALID_DATA;
        goto EndOfProc;
      }
      finally
      {
        m_LastError = (int)Result;
        cSPI.SPIExit(MELRADEXLogId);
      }

EndOfProc: ;
      return RetVal;
    }

    /// <summary>
    /// Disconnect a network resource that has been connected. 
    /// </summary>
    /// <param name="ResourceName">Name of the resource to be disconnected.</param>
    /// <returns>True on success, False on failure</returns>
    public bool Disconnect(string ResourceName)
    {
      bool RetVal = false;
      int MELRADEXLogId = 0;

      RetVal = false;
      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.Disconnect", EnterExitTraceLevels.Medium);

        int Result = 0;
        SetLastError(0);

        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg($"Attempting WNetCancelConnection2 ResourceName={ResourceName}, fForce=True", true, true);

        // The connection is removed even if files are open on it, and no profile update is
        // requested.
        Result = WNetCancelConnection2(ResourceName, 0, true);
        if ((Result != 0) && (cSPI.cSPILog.LogIsActive))
          cSPI.cSPILog.InsertMsg($"WNetCancelConnection2 Return=0x{Result:x}, {DecodeAPIError(Result)}", true, true);

        m_LastError = Result;
        RetVal = (Result == 0);
      }
      catch (Exception e)
      {
        // Exceptions are recorded but not rethrown, so the method then returns false.
        SPI_AssertErrAttach(e, "", "");
      }
      finally
      {
        cSPI.SPIExit(MELRADEXLogId);
      }

      return RetVal;
    }

    // Determines whether or not an embedded Remote Differential Compression (RDC) Library is loaded in the process.
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa364165(v=VS.85).aspx
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa364150(v=VS.85).aspx
    private static int m_MinimumRDCVersion = 0;
    private static int m_RDCVersion = -1;
    public static int RDCVersion(ref int MinimumRDCVersion)
    {
      // The result is cached in static fields after the first call; a value of zero means the
      // library could not be created and is also cached, so later calls do not try again.
      if (m_RDCVersion >= 0)
      {
        MinimumRDCVersion = m_MinimumRDCVersion;
        return m_RDCVersion;
      }

      m_MinimumRDCVersion = 0;
      try
      {
        IRdcLibrary
        pRdcLibrary = new RdcLibrary();
        pRdcLibrary.GetRDCVersion(out m_RDCVersion, out m_MinimumRDCVersion);
        MinimumRDCVersion = m_MinimumRDCVersion;
        return m_RDCVersion;
      }
      catch (Exception e)
      {
        cSPI.SPI_ErrAttach(0, "Remote Differential Compression (RDC) is not installed or supported. Delta processing cannot be performed. ", Exception: e);
        // Setting zero here marks RDC as unavailable and stops the check from running again.
        m_RDCVersion = 0;
        return m_RDCVersion;
      }
      finally
      {
        if (cSPI.cSPILog.LogIsActive)
          cSPI.cSPILog.InsertMsg($"RDCVersion={m_RDCVersion}, Minimum level needed={m_MinimumRDCVersion}", true, true);
      }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NETINFOSTRUCT
    {
      public int cbStructure;
      public int dwProviderVersion;
      public int dwStatus;
      public int dwCharacteristics;
      public int dwHandle;
      /// <summary>
      /// wNetType is a 16-bit field in the middle of the structure, and with Pack = 4 the fields
      /// after it are aligned to four bytes.
      /// </summary>
      public Int16 wNetType;
      public int dwPrinters;
      public int dwDrives;
      public override string ToString()
      {
        var RetVal = new StringBuilder(1024);
        RetVal.AppendFormat("NETINFOSTRUCT cbStructure={0}", cbStructure);
        RetVal.AppendFormat(", dwProviderVersion={0}", dwProviderVersion);
        RetVal.AppendFormat(", dwStatus={0}", dwStatus);
        RetVal.AppendFormat(", dwCharacteristics={0}", dwCharacteristics);
        RetVal.AppendFormat(", dwHandle={0}", dwHandle);
        RetVal.AppendFormat(", wNetType={0}", wNetType);
        RetVal.AppendFormat(", dwPrinters={0}", dwPrinters);
        RetVal.AppendFormat(", dwDrives={0}", dwDrives);
        return RetVal.ToString();
      }
    }

    private enum HRESULT : Int32
    {
      S_OK = 0,
      S_FALSE = 0x0000001,
      E_NOINTERFACE = unchecked((Int32)0x80004002),
      E_NOTIMPL = unchecked((Int32)0x80004001),
      E_FAIL = unchecked((Int32)0x80004005),
      E_UNEXPECTED = unchecked((Int32)0x8000FFFF),
      E_OUTOFMEMORY = unchecked((Int32)0x8007000E),
    }

    private enum SIGDN : Int32
    {
      SIGDN_NORMALDISPLAY = unchecked((Int32)0x00000000),
      SIGDN_PARENTRELATIVEPARSING = unchecked((Int32)0x80018001),
      SIGDN_DESKTOPABSOLUTEPARSING = unchecked((Int32)0x80028000),
      SIGDN_PARENTRELATIVEEDITING = unchecked((Int32)0x80031001),
      SIGDN_DESKTOPABSOLUTEEDITING = unchecked((Int32)0x8004c000),
      SIGDN_FILESYSPATH = unchecked((Int32)0x80058000),
      SIGDN_URL = unchecked((Int32)0x80068000),
      SIGDN_PARENTRELATIVEFORADDRESSBAR = unchecked((Int32)0x8007C001),
      SIGDN_PARENTRELATIVE = unchecked((Int32)0x80080001),
    }

    private enum FILE_USAGE_TYPE : Int32
    {
      FUT_PLAYING,
      FUT_EDITING,
      FUT_GENERIC,
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
      HRESULT BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, ref IntPtr ppv);
      HRESULT GetParent(ref IShellItem ppsi);
      [PreserveSig]
      HRESULT GetDisplayName(SIGDN sigdnName, ref StringBuilder ppszName);
      HRESULT GetAttributes(uint sfgaoMask, ref uint psfgaoAttribs);
      HRESULT Compare(IShellItem psi, uint hint, ref int piOrder);
    }

    [ComImport]
    [Guid("64a1cbf0-3a1a-4461-9158-376969693950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileIsInUse
    {
      [PreserveSig]
      HRESULT GetAppName(out StringBuilder ppszName);
      HRESULT GetUsage(out FILE_USAGE_TYPE pfut);
      HRESULT GetCapabilities(out uint pdwCapFlags);
      [PreserveSig]
      HRESULT GetSwitchToHWND(out IntPtr phwnd);
      HRESULT CloseFile();
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int NetUseDel(string UncServerName, string UseName, int ForceCond);

    [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int WNetGetNetworkInformation([MarshalAs(UnmanagedType.LPTStr)] string lpProvider, ref NETINFOSTRUCT NetInfoStruct);

    private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

    [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("Shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern HRESULT SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem ppv);

    [DllImport("Windows.storage.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern HRESULT GetInfoForFileInUse(IShellItem psi, out IFileIsInUse ppof);

    /// <summary>
    /// This method uses Shell32.dll and Windows.storage.dll to identify potential issues with file contention.<para />
    /// Windows.storage.dll provides the GetInfoForFileInUse method to see if a file is in use, and can also be
    /// used to force a file closed. This method identifies what WILL be closed when force closing the file.
    /// <para />
    /// It wll also attempt to identify the application and process path that is causing the conflict to help the
    /// user resolve the issue without closing the handle programatically which could result in the application having issues.
    /// </summary>
    /// <param name="FilePath">Path to the file to have the information retrieved.</param>
    /// <param name="ForceClose">Whether to force close the file handle and remove all conflicts permanently.</param>
    /// <returns></returns>
    public FileHandleInfo FindHandlesForFile(string FilePath, bool ForceClose = false)
    {
      FileHandleInfo RetVal = new FileHandleInfo()
      {
        FilePath = FilePath,
      };
      int MELRADEXLogId = 0;

      try
      {
        MELRADEXLogId = cSPI.SPIEnter("MELRADEXServerInfo.FindHandlesForFile", EnterExitTraceLevels.Medium);

        IShellItem shellItem = null;
        IFileIsInUse fileInUse = null;
        HRESULT result;

        // Try the get a handle on the shell object and cast to Filei for in use attributes.
        result = SHCreateItemFromParsingName(FilePath, IntPtr.Zero, typeof(IShellItem).GUID, out shellItem);
        if (result != HRESULT.S_OK)
        {
          RetVal.MELRADEXEx = new SPIException(cSPI, ExError: null, ExErrNum: (Int32)(0 - result),
            MessageText: $"Failed to create shell item from parsing name: {FilePath}",
            MessageSeverity: EventSeverity.MELRADEXError,
            MessageCategory: EventCategory.Files);
          goto EndOfProc;
        }

        // Get all the attributes of the file
        result = GetInfoForFileInUse(shellItem, out fileInUse);
        if (result != HRESULT.S_OK)
        {
          RetVal.MELRADEXEx = new SPIException(cSPI, ExError: null, ExErrNum: (Int32)(0 - result),
                  MessageText: $"Failed to get shell information. ",
                  MessageSeverity: EventSeverity.MELRADEXError,
                  MessageCategory: EventCategory.Security);
          goto EndOfProc;
        }

        // Get the application name using the IFileIsInUse interface.
        StringBuilder appname = new StringBuilder(260);
        result = fileInUse.GetAppName(out appname);
        if (result != HRESULT.S_OK)
        {
          // A failure from GetAppName is reported at information level, as a file that has no open
          // handles.
          RetVal.MELRADEXEx = new SPIException(cSPI, ExError: null, ExErrNum: (Int32)(0 - result),
            MessageText: $"File has no open handles. ",
            MessageSeverity: EventSeverity.MELRADEXInformation,
            MessageCategory: EventCategory.None);
          goto EndOfProc;
        }

        // Get the capabilities flags ion case we want it or use it.
        uint capabilities = 0;
        result = fileInUse.GetCapabilities(out capabilities);

        string processPath = null;
        string processName = null;

        // Enumerate over the processes to figure out which one is running the app with the filehandle so we might give the user a friendly app name.
        foreach (Process process in Process.GetProcesses())
        {
          var processId = process.Id;
          IntPtr processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
          if (processHandle != IntPtr.Zero)
          {
            uint length = 260;

            StringBuilder sb = new StringBuilder((int)length);

            // The size must be reset to 260 for each process because QueryFullProcessImageName
            // overwrites it with the length written; processName is not cleared when OpenProcess
            // fails, so without a reset a process that cannot be opened would be checked against
            // the previous process's image path.
            QueryFullProcessImageName(processHandle, 0, sb, ref length);

            processName = sb.ToString();

            // Very important to close the process handle to prevent handle leaks to the process.
            // Another process will not be able to delete a folder if we don't close the hanlded programatically.
            CloseHandle(processHandle);
          }

          if (string.IsNullOrEmpty(processName))
            continue;

          try
          {
            var fileVersionInf = System.Diagnostics.FileVersionInfo.GetVersionInfo(processName);
            var desc = fileVersionInf.FileDescription;
            if (!string.IsNullOrEmpty(desc))
            {
              // Check if the versioninfo description has the same text as the name used in the file in use attribute.
              if (desc.ToLower().Contains(appname.ToString().ToLower()))
              {
                // We got our match. Assign it to the process path variable.
                processPath = processName;
              }
            }
          }
          catch (Exception) { }
        }

        // Assign application name to the AppName property text. Assign the full path if able to capture. Should be 
        // in the event log at the point of error as well.
        RetVal.AppName = "Application: " + appname.ToString();
        if (!string.IsNullOrEmpty(processPath))
          RetVal.AppName += Environment.NewLine + "Process path: " + processPath;

        // Final operation is to close the file.
        if (ForceClose)
        {
          result = fileInUse.CloseFile();
          if (result != HRESULT.S_OK)
          {
            // This failure is returned in ForceCloseException, and the returned AppName lacks
            // the closed note.
            RetVal.ForceCloseException = new SPIException(cSPI, ExError: null, ExErrNum: (Int32)(0 - result),
                 MessageText: $"Failed to force close the file. ",
                 MessageSeverity: EventSeverity.MELRADEXError,
                 MessageCategory: EventCategory.Security
                 );
            goto EndOfProc;
          }

          RetVal.AppName += Environment.NewLine + "File forced closed. ";
        }
      }
      catch (Exception e)
      {
        RetVal.MELRADEXEx = SPI_AssertErrAttach(e, "", "");
      }
      finally
      {
        cSPI.SPIExit(MELRADEXLogId);
      }
EndOfProc: ;

      return RetVal;
    }
  }
}
