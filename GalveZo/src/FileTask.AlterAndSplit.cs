/*
 * Runs the alter action on pending destination paths and prepares copy destinations. ProcessAlter
 * renames, re-secures, re-attributes and re-times each path. SplitCopyRequest sorts the pending
 * destination paths into one local clone of the task request and one clone per remote server, and
 * picks m_HashProvider from the remote agents. OpenDestinations then works from m_CopyLocalDest
 * and m_CopyRemoteDests, so it needs SplitCopyRequest to have run first: it opens the local
 * destinations inline and the remote ones on background tasks, then merges every result back into
 * m_TaskRequest.ActionPaths by IdxPath. Both copy methods hold the m_LockCopyDests mutex while
 * they rebuild or read those fields, and all three methods turn errors into a task exception
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

using LandaRia;
using SPIIOHelperSource = VelvaTec.IOHelper;
using MELRADEXWinAPIsSource = SPIStdEnumLib.WinAPIs;
using MELRADEXStdStringsSource = SPIStdBaseWLib.MELRADEXStrings;
using SPIVSSSource = MELRADEXVssLibInterface.SPIVSS;
using MELRADEXThrottleSource = JalviLia.MELRADEXThrottle;


using ComMessages = JalmeDor.ComMessages;
using ComPath = JalmeDor.ComPath;
using ComFilters = JalmeDor.ComFilters;
using FileFilter = JalmeDor.FileFilter;
using FileOpHelper = JalmeDor.FileOpHelper;
using FileReqResHelper = JalmeDor.FileReqResHelper;
using FileRequest = JalmeDor.FileRequest;
using ActionPath = JalmeDor.ActionPath;
using FileResponse = JalmeDor.FileResponse;
using FileTaskRequest = JalmeDor.FileTaskRequest;
using FileReadResponse = JalmeDor.FileReadResponse;
using FileSecurityResponse = JalmeDor.FileSecurityResponse;
using FileGetSecurityInfoResponse = JalmeDor.FileGetSecurityInfoResponse;
using FileSetSecurityInfoResponse = JalmeDor.FileSetSecurityInfoResponse;
using FileActionStatus = JalmeDor.FileActionStatus;
using BackupStats = JalmeDor.BackupStats;
using BackupDetailInfo = JalmeDor.BackupDetailInfo;
using uddtFileIOType = JalmeDor.FileTaskRequest.FileIOTypeTypes;
using uddtRequestFlags = JalmeDor.FileTaskRequest.RequestFlags;

using ComServiceItem = SPIComServiceSetLib.ComServiceItem;


namespace GalveZo
{
  internal partial class FileTask : IDisposable
  {
    /// <summary>
    /// Alters each non-source path still at NoAction, in a fixed order: rename, security,
    /// content-index bit, attributes, file times. A failed step uses continue, which skips the
    /// remaining steps and the success event for that path. Text describing each change collects in
    /// msg and is logged once per path at the end.
    /// </summary>
    private void ProcessAlter()
    {
      int ModuleTraceLevel = 0;
      VelvaTec.MELRADEXPathInfo Source = null;
      // Created only when a path needs its file times changed; the finally block disposes whatever
      // this variable holds.
      FileIOItem FileIO = null;
      try
      {
        // The trace level returned here is handed back to SPIExit in the finally block, so entry
        // and exit stay paired even when an exception ends the loop.
        ModuleTraceLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessAlter");

        for (var i = 0; i < m_TaskRequest.ActionPaths.Length; i++)
        {
          m_CurActionPath = m_TaskRequest.ActionPaths[i];

          // Null slots, source paths and paths that already carry a result are passed over, so a
          // path is altered at most once per call.
          if (m_CurActionPath != null && !m_CurActionPath.IsSourcePath && m_CurActionPath.ActionResult == ActionPath.ActionResults.NoAction)
          {
            Source = new VelvaTec.MELRADEXPathInfo(FullPath(m_CurActionPath), false, false, 0, false, 0, "");
            // An FTP path supports only a rename here; the attribute, security and time steps run
            // only in the local branch below.
            if (m_CurActionPath.IsFTP)
            {
              if (!String.IsNullOrEmpty(m_CurActionPath.NewFileName))
              {
                // The rename target is RootPath plus NewFileName, so NewFileName is relative to
                // the root; the event text uses only the file-name portion returned by
                // SPI_GetFileFromPath.
                if (RenameFile(Source, new VelvaTec.MELRADEXPathInfo(m_CurActionPath.RootPath + m_CurActionPath.NewFileName, false, false, 0, false, 0, ""), m_CurActionPath))
                {
                  // Folder and file renames are reported with different message ids, chosen by the
                  // request-level IsFolder flag rather than per path.
                  if (m_TaskRequest.IsFolder)
                  {
                    CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Information, SPIBase.EventCategory.UserRequest, String.Format(SPIBaseSource.SPI_Msg(4984), SPIBaseSource.cSPI.SPI_GetFileFromPath(m_CurActionPath.NewFileName)));
                  }
                  else
                  {
                    CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Information, SPIBase.EventCategory.UserRequest, String.Format(SPIBaseSource.SPI_Msg(4985), SPIBaseSource.cSPI.SPI_GetFileFromPath(m_CurActionPath.NewFileName)));
                  }
                }
              }
              else
              {
                // With no new name there is nothing to do for an FTP path, so it is marked Success
                // directly and no event is written.
                m_CurActionPath.ActionResult = ActionPath.ActionResults.Success;
              }
            }
            else
            {
              StringBuilder msg = new StringBuilder(256);
              if (m_CurActionPath.FileName.EndsWith(".~~A"))
              {
                //--// We allow changes to the file name of archive files because they are the only files you can choose 
                //--// not to delete on a delete data job.  They are changed to .~~A to allow subsequent backups to create
                //--// a backup of the file that was there.  This is important when the file has never been truly deleted 
                //--// due to users configuring the job this way.  So, it's case 2F.  Note this bug confused me for a bit
                //--// until I remembered this logic.  It's important that we log either here/now or when the values are actually 
                //--// set so it's not a surprise to anyone were we getting the actual name.
                msg.AppendFormat("Altered archive file {0}. ", m_CurActionPath.FileName);
              }
              // The attribute text is captured before any step changes CurIOAttributes, so it
              // serves as the "before" value in the attribute message further down.
              string LogCurFileAttr = MELRADEXWinAPIsSource.MELRADEX_FormatFileAttr(m_CurActionPath.SuperOpenParams.CurIOAttributes);
              if (!String.IsNullOrEmpty(m_CurActionPath.NewFileName))
              {
                // A read-only file is made writable before the rename, and CurIOAttributes is
                // updated to match. Example: Cur = ReadOnly|Archive and New = ReadOnly|Archive.
                // After clearing, Cur is Archive, so the attribute step below sees a difference
                // and puts ReadOnly back. The formatted New then equals LogCurFileAttr, so no
                // attribute change is reported.
                if ((m_CurActionPath.SuperOpenParams.CurIOAttributes & FileAttributes.ReadOnly) != 0)
                {
                  if (AlterFileAttributes(Source, m_CurActionPath.SuperOpenParams.CurIOAttributes & ~FileAttributes.ReadOnly, m_CurActionPath, false))
                  {
                    m_CurActionPath.SuperOpenParams.CurIOAttributes &= ~FileAttributes.ReadOnly;
                  }
                  else
                  {
                    m_CurActionPath.ResultEx.AddMessagePrefix(SPIBaseSource.SPI_Msg(450, m_CurActionPath.NewFileName));
                    // Skips every later step for this path; the prefix explains why the rename
                    // never happened.
                    continue;
                  }
                }

                // A failed rename leaves Source on the old name, and continue stops the later
                // steps from running against it.
                if (!RenameFile(new VelvaTec.MELRADEXPathInfo(FullPath(m_CurActionPath), false, false, 0, false, 0, ""), new VelvaTec.MELRADEXPathInfo(m_CurActionPath.RootPath + m_CurActionPath.NewFileName, false, false, 0, false, 0, ""), m_CurActionPath))
                {
                  m_CurActionPath.ResultEx.AddMessagePrefix(String.Format(SPIBaseSource.SPI_Msg(2893), m_CurActionPath.NewFileName));
                  continue;
                }
                else
                {
                  // From here on Source names the renamed file, so the security, content-index,
                  // attribute and time steps act on the new name.
                  Source = new VelvaTec.MELRADEXPathInfo(m_CurActionPath.RootPath + m_CurActionPath.NewFileName, false, false, 0, false, 0, "");
                  if (m_TaskRequest.IsFolder)
                  {
                    msg.Append(String.Format(SPIBaseSource.SPI_Msg(4984), SPIBaseSource.cSPI.SPI_GetFileFromPath(m_CurActionPath.NewFileName)));
                  }
                  else
                  {
                    msg.Append(String.Format(SPIBaseSource.SPI_Msg(4985), SPIBaseSource.cSPI.SPI_GetFileFromPath(m_CurActionPath.NewFileName)));
                  }
                }
              }

              // Security is written only when the path asks for it through AlterSACLs and a
              // descriptor is present; either one alone does nothing.
              if ((m_CurActionPath.Flags & ActionPath.ActionPathFlags.AlterSACLs) != 0 && m_CurActionPath.SuperOpenParams.SecurityDescriptor != null)
              {
                // Skipped when the rename step above has already cleared ReadOnly, because
                // CurIOAttributes was updated there.
                if ((m_CurActionPath.SuperOpenParams.CurIOAttributes & FileAttributes.ReadOnly) != 0)
                {
                  if (AlterFileAttributes(Source, m_CurActionPath.SuperOpenParams.CurIOAttributes & ~FileAttributes.ReadOnly, m_CurActionPath, false))
                  {
                    m_CurActionPath.SuperOpenParams.CurIOAttributes &= ~FileAttributes.ReadOnly;
                  }
                  else
                  {
                    m_CurActionPath.ResultEx.AddMessagePrefix(String.Format(SPIBaseSource.SPI_Msg(4320), Source));
                    continue;
                  }
                }
                // No prefix is added on failure here; the path's result is left as SetFileSecurity
                // reports it.
                if (!SetFileSecurity(Source, m_CurActionPath.SuperOpenParams.SecInfo, m_CurActionPath.SuperOpenParams.SecurityDescriptor, m_CurActionPath.SuperOpenParams.SecFlags, m_CurActionPath))
                {
                  continue;
                }
                msg.Append(SPIBaseSource.SPI_Msg(4986));
              }

              // When this open flag is set, the file takes its NotContentIndexed bit from its
              // parent directory. The bit is cleared first and then OR'd with the directory's bit,
              // so the result follows the directory both ways. All other bits of NewIOAttributes
              // are kept.
              if (((int)m_CurActionPath.SuperOpenParams.Flags & (int)MELRADEXWinAPIsSource.dwOF.cFlag_FILE_ATTRIBUTE_NOT_CONTENT_INDEXED) != 0)
              {
                // A file whose directory is the root is skipped, so its NewIOAttributes stay as
                // requested.
                if (Source.Directory != "\\")
                {
                  FileAttributes DirAttributes = (FileAttributes)MELRADEXWinAPIsSource.GetFileAttributes(SPIBaseSource.cSPI.SPI_GetDirFromPath(Source.InternalPath(false), false));
                  m_CurActionPath.SuperOpenParams.NewIOAttributes &= ~FileAttributes.NotContentIndexed;
                  m_CurActionPath.SuperOpenParams.NewIOAttributes |= DirAttributes & FileAttributes.NotContentIndexed;
                }
              }

              // Attributes are written only when they differ from the current ones, which include
              // any ReadOnly clearing done above. The RecurseFolders flag is passed on so the
              // change can reach a folder's contents.
              if (m_CurActionPath.SuperOpenParams.CurIOAttributes != m_CurActionPath.SuperOpenParams.NewIOAttributes)
              {
                if (!AlterFileAttributes(Source, m_CurActionPath.SuperOpenParams.NewIOAttributes, m_CurActionPath, ((m_CurActionPath.Flags & ActionPath.ActionPathFlags.RecurseFolders) != 0)))
                {
                  // The message already gathered is added to the failure prefix, so the log shows
                  // which earlier changes succeeded before the attribute change failed.
                  m_CurActionPath.ResultEx.AddMessagePrefix(SPIBaseSource.SPI_Msg(4321) + " " + msg.ToString());
                  continue;
                }
                else
                {
                  String NewIOAttributes = MELRADEXWinAPIsSource.MELRADEX_FormatFileAttr(m_CurActionPath.SuperOpenParams.NewIOAttributes);
                  // The formatted strings are compared rather than the flag values, so a change
                  // that formats the same is not reported.
                  if (NewIOAttributes != LogCurFileAttr)
                  {
                    msg.Append(String.Format(SPIBaseSource.SPI_Msg(4987), LogCurFileAttr, NewIOAttributes));
                  }
                }
              }

              // A create date equal to DBDateZero means "leave unchanged", while the modification
              // date is written only when the new value differs from the current one.
              if (m_CurActionPath.SuperOpenParams.NewCreateDate != SPIBase.DBDateZero ||
                  m_CurActionPath.SuperOpenParams.CurModificationDate != m_CurActionPath.SuperOpenParams.NewModificationDate)
              {
                FileIO = FileIOItem.CreateFileIOItem(JobState, TaskId, DataBlockSize, null);
                int Ret = FileIO.SetFileTimes(Source, m_CurActionPath.SuperOpenParams);
                // A non-zero return is treated as an error code: it is attached as the last
                // exception and logged as a critical file error against the path.
                if (Ret != 0)
                {
                  SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, Ret, false, SPIBase.EventSeverity.Unknown, SPIBase.EventCategory.Undefined, null, "");
                  CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.StatusError, SPIBase.EventCategory.CriticalFileError, "", SPIBaseSource.cSPI.SPIErr_LastException);
                  continue;
                }
                else
                {
                  // Each date message is added only for the date that actually triggered the
                  // write.
                  if (m_CurActionPath.SuperOpenParams.NewCreateDate != SPIBase.DBDateZero)
                  {
                    msg.Append("Create date altered. ");
                  }
                  if (m_CurActionPath.SuperOpenParams.CurModificationDate != m_CurActionPath.SuperOpenParams.NewModificationDate)
                  {
                    msg.Append("Modification date altered. ");
                  }
                }
              }

              //--// Log any success messages if we got this far against this file path 
              CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Information, SPIBase.EventCategory.UserRequest, msg.ToString());
            }
          }
        } // foreach-Path
      }
      catch (Exception ex)
      {
        // An exception here leaves the loop, so any paths after the failing one stay unprocessed
        // at their current result.
        CreateTaskException(ex);
      }
      finally
      {
        if (FileIO != null)
        {
          FileIO.Dispose();
          FileIO = null;
        }
        SPIBaseSource.cSPI.SPIExit(ModuleTraceLevel);
      }
    }

    /// <summary>
    /// Builds m_CopyLocalDest, m_CopyRemoteDests, m_NumberOfDestinations and the DestRoots list
    /// shown in the copy status, all from m_TaskRequest. MustSupportStreams restricts the
    /// destinations to those that can take streams. When AllowStreamsForCloud is also set, some
    /// storage types are admitted as well.
    /// </summary>
    private void SplitCopyRequest(bool MustSupportStreams = false, bool AllowStreamsForCloud = false)
    {
      int ModuleTraceLevel = 0;
      try
      {
        ModuleTraceLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SplitCopyRequest");
        // The mutex is taken before the cancel check, so the early return still goes through the
        // finally block that releases it.
        m_LockCopyDests.WaitOne();
        if (CancelAction)
        {
          return;
        }

        List<string> DestRoots = new List<string>();
        // All per-split state is reset first, so a repeated call rebuilds the destination sets
        // instead of adding to the previous ones.
        m_CopyLocalDest = null;
        m_RemoteRequestIsBusy = false;
        m_CopyRemoteDests.Clear();
        m_NumberOfDestinations = 0;
        foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null))
        {
          if (!Dest.IsSourcePath && Dest.ActionResult == ActionPath.ActionResults.NoAction)
          {
            // When MustSupportStreams is false every pending destination qualifies. Otherwise a
            // destination needs the ioStreamsSupport open flag, or AllowStreamsForCloud together
            // with a StorageType of 1, 2, 6 or 8.
            if (MustSupportStreams == false || ((Dest.OpenFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioStreamsSupport) != 0) || (AllowStreamsForCloud && (Dest.StorageType == 2
              || Dest.StorageType == 6 || Dest.StorageType == 8
              || Dest.StorageType == 1)))
            {
              // The count is incremented before the duplicate checks below, so it counts
              // qualifying destination paths, not the requests built from them.
              ++m_NumberOfDestinations;
              FileTaskRequest DestRequest = null;
              // A destination on the same server as the task request goes into the single local
              // request; every other server gets its own remote request, keyed by upper-case
              // server name.
              if (m_TaskRequest.ComServerNameUpper == Dest.ComServerNameUpper)
              {
                //--// Create a destination request item on this server
                if (m_CopyLocalDest != null)
                {
                  // Only the first local destination creates the local clone; later local
                  // destinations are already present in that clone's ActionPaths.
                  continue;
                }
                m_CopyLocalDest = m_TaskRequest.Clone(false, true, true);
                DestRequest = m_CopyLocalDest;
              }
              else
              {
                // One request per remote server; the first destination on that server creates it
                // and later ones reuse it.
                if (m_CopyRemoteDests.ContainsKey(Dest.ComServerNameUpper))
                {
                  continue;
                }
                DestRequest = m_TaskRequest.Clone(false, true, false);
                PrepDestinationRequest(DestRequest);

                //--// Create a remote worker
                DestRequest.ComServiceAccessName = Dest.ComServiceAccessName;
                DestRequest.ComServerName = Dest.ComServerName;
                // SourceId is cleared unless the destination server is the parent source agent's
                // server, in which case the parent's id and service item are passed on.
                DestRequest.SourceId = Guid.Empty;
                if (DestRequest.ComServerNameUpper == m_ParentSourceAgent.ComServerNameUpper)
                {
                  //--// This fix avoids a location lookup of the source file if it's also the 
                  //--// parent Source ID.  Note that this procedure is often called by the
                  //--// copy request from the service set and if on a restore we can't pass the
                  //--// client locations in on this request.
                  DestRequest.SourceId = m_ParentSourceId;
                  DestRequest.ServiceItem = m_ParentSourceAgent;
                }
                // OriginFileTaskId ties the remote work back to this task.
                DestRequest.OriginFileTaskId = TaskId;
                DestRequest.AgentReg1 = Dest.AgentReg1;
                DestRequest.AgentReg2 = Dest.AgentReg2;

                //--// Create mirrored actions for the paths requested
                m_CopyRemoteDests.Add(DestRequest.ComServerNameUpper, DestRequest);
              }

              //--// Flatten the Source array to just the Destinations and eliminate the Source passed
              foreach (ActionPath cPath in DestRequest.ActionPaths.Where(p => p != null))
              {
                if (cPath.ActionResult != ActionPath.ActionResults.NoAction)
                {
                  // Paths that already have a result are removed from the clone so the destination
                  // never acts on them again.
                  DestRequest.ActionPaths[cPath.IdxPath] = null;
                  continue;
                }

                //--// Set up the remote logging before eliminating the source path/notes
                if (Dest.ComServerNameUpper != cPath.ComServerNameUpper)
                {
                  if (cPath.IsSourcePath)
                  {
                    cPath.ActionResult = ActionPath.ActionResults.Skipped;
                  }
                  else
                  {
                    DestRequest.ActionPaths[cPath.IdxPath] = null;
                    continue;
                  }
                }
                // Each remaining destination root is recorded as "[server]root". Example: server
                // SRV2 with root D:\Data\ gives "[SRV2]D:\Data\".
                if (!cPath.IsSourcePath)
                {
                  //--// Add to our DestRoot list (avoid adding the source/all local paths)
                  DestRoots.Add(String.Format("[{0}]{1}", cPath.ComServerName, cPath.RootPath));
                }
              }
            }
          }
        }

        // Minimum agent version compared against each remote agent's AgentVersion below.
        int DBOOUTOFDATE10 = SPIBaseSource.cSPI.BytesToInt(new byte[] { 7, 1, 13, 0 });
        foreach (FileTaskRequest r in m_CopyRemoteDests.Values)
        {
          // The service item is found or created for each remote server so its agent version and
          // OS string can be checked.
          ComServiceItem si = FileIOGlobals.g_cFileIOService.ServiceSet.FindOrCreateServiceItem(r.ComServerNameUpper, r.ComServiceAccessName, SPIStdEnumLib.MFTEnums.AgentConfig_Flags.afWorkingService);
          // One remote agent below the minimum version forces FIPS180 for the whole copy, and the
          // loop stops so no later agent can change it.
          if (si.AgentVersion < DBOOUTOFDATE10)
          {
            m_HashProvider = SPICryptoLib.SPICrypto.Hash.Provider.FIPS180;
            break;
          }
          else if ((si.OSVersionString ?? String.Empty).Length == 0 || si.OSVersionString.StartsWith("5"))
          {
            m_HashProvider = SPICryptoLib.SPICrypto.Hash.Provider.NetFramework;
          }
        }

        if (SPIBaseSource.cSPI.cSPILog.LogIsActive && m_HashProvider != SPICryptoLib.SPICrypto.Hash.Provider.CloudAgent)
        {
          SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Using HashProvider={0}", m_HashProvider), true, true);
        }

        lock (m_LockFileCopyStatus)
        {
          // DestRoots is published under m_LockFileCopyStatus, so it is never changed while other
          // code holding that lock reads the copy status.
          m_FileCopyStatus.DestRoots = DestRoots.ToArray();
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
          {
            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format(@"FileCopyStatus: {0}", m_FileCopyStatus.ToString()), true, true);
          }
        }
      }
      catch (Exception pEx)
      {
        CreateTaskException(pEx);
      }
      finally
      {
        // Released on every path out of the method, including the cancel return and exceptions.
        m_LockCopyDests.ReleaseMutex();
        SPIBaseSource.cSPI.SPIExit(ModuleTraceLevel);
      }
    }

    /// <summary>
    /// Opens every destination prepared by SplitCopyRequest and returns true only when no
    /// destination reported an error. SourceHandle is passed only to the local opens; remote
    /// servers receive their requests on background tasks. Every outcome is copied back into
    /// m_TaskRequest.ActionPaths so later copy steps see the state of each destination.
    /// </summary>
    private bool OpenDestinations(IntPtr SourceHandle)
    {
      int ModuleTraceLevel = 0;
      List<Task<FileTaskRequest>> tasks = new List<Task<FileTaskRequest>>();
      bool HadError = false;

      try
      {
        ModuleTraceLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".OpenDestinations");

        m_LockCopyDests.WaitOne();

        // m_BlocksBeforeAck sets how many blocks are sent before an acknowledgment is expected;
        // with only a local destination a fixed small value is enough.
        if (m_CopyRemoteDests.Count == 0)
        {
          //--// Since we aren't sending when only local, no need to use acks
          m_BlocksBeforeAck = 4;
        }
        else
        {
          // Scales inversely with block size, with a cap of 64. Example: a DataBlockSize of 65536
          // gives 2097152/65536 = 32, times 40 = 1280, divided by 32 = 40, plus 10 = 50. A size of
          // 32768 gives 90, which is capped to 64.
          m_BlocksBeforeAck = Convert.ToInt32((2 * 1024 * 1024) / DataBlockSize * 40) / 32 + 10;
          if (m_BlocksBeforeAck > 64)
          {
            m_BlocksBeforeAck = 64;
          }
          // Any value above 10 falls back to 10 when async is not allowed or the service set
          // limits network use.
          if (m_BlocksBeforeAck > 10)
          {
            // If We're not allowed to go async or we've limited network usage
            if (!JobState.AllowAsync || FileIOGlobals.g_cFileIOService.ServiceSet.SystemLimitPercentOfNet < 1)
            {
              m_BlocksBeforeAck = 10;
            }
          }
        }

        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
        {
          SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format(@"m_BlocksBeforeAck={0:n0}", m_BlocksBeforeAck), true, true);
        }

        foreach (FileTaskRequest RemoteRequest in m_CopyRemoteDests.Values)
        {
          RemoteRequest.FileAction = FileTaskRequest.ActionRequests.OpenDest;
          // Each remote request is prepared again here and given a fresh RequestId, so every open
          // round is a separate request.
          PrepDestinationRequest(RemoteRequest);

          //--// Let's start the request to send each request to the remote servers in a separate thread
          RemoteRequest.RequestId = Guid.NewGuid();
          // Both hash flags are cleared first, then at most one is set from m_HashProvider. Any
          // other provider, such as FIPS180, leaves neither flag set.
          RemoteRequest.Flags2 &= (~(FileTaskRequest.RequestFlags2.HashProviderNative | FileTaskRequest.RequestFlags2.HashProvider2008));
          if (m_HashProvider == SPICryptoLib.SPICrypto.Hash.Provider.CloudAgent)
          {
            RemoteRequest.Flags2 |= FileTaskRequest.RequestFlags2.HashProviderNative;
          }
          else if (m_HashProvider == SPICryptoLib.SPICrypto.Hash.Provider.NetFramework)
          {
            RemoteRequest.Flags2 |= FileTaskRequest.RequestFlags2.HashProvider2008;
          }

          Task<FileTaskRequest> t;
          // A remote server whose own network limit is below 1 lowers m_BlocksBeforeAck to 10. The
          // field is shared, so this lowers it for every destination in the copy.
          if(m_BlocksBeforeAck > 10)
          {
            // We've Limited the Network so we don't want to allow Async
            ComServiceItem si = FileIOGlobals.g_cFileIOService.ServiceSet.FindServiceByComputerName(RemoteRequest.ComServerNameUpper);
            if(si != null && si.LimitPercentOfNet < 1)
            {
              m_BlocksBeforeAck = 10;
            }
          }

          // Marks remote traffic as outstanding; the finally block clears it once the opens are
          // merged or the method exits.
          m_RemoteRequestIsBusy = true;

          // JobDisplayId is copied into a local before the lambda captures it, so the background
          // task tags its log with this request's job id.
          string LocalLogTaskid = RemoteRequest.JobDisplayId;
          t = SPIBaseSource.cSPI.StartNewTaskWithResult<FileTaskRequest>(() =>
          {
            SPIBaseSource.cSPI.LogTaskId = LocalLogTaskid; // Associate Log File with Correct Job
            return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent, false);
          }, TaskCreationOptions.LongRunning);
          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
          {
            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Starting TaskId={0} for OpenFile request(s) to {1} for {2}, RequestId={3}",
              t.Id, RemoteRequest.ComServerName, m_TaskRequest.Subfolder + m_TaskRequest.PrimaryFileName, RemoteRequest.RequestId), true, true);
          }
          tasks.Add(t);
        }

        // The local destinations are opened synchronously while the remote tasks run. Each result
        // is written back into the task request at its IdxPath.
        if (m_CopyLocalDest != null)
        {
          //--// Now that we've prepped the remotes servers let's signal them and start sending the files in workers
          m_CopyLocalDest.Flags2 &= (~(FileTaskRequest.RequestFlags2.HashProviderNative | FileTaskRequest.RequestFlags2.HashProvider2008));
          if (m_HashProvider == SPICryptoLib.SPICrypto.Hash.Provider.CloudAgent)
          {
            m_CopyLocalDest.Flags2 |= FileTaskRequest.RequestFlags2.HashProviderNative;
          }
          else if (m_HashProvider == SPICryptoLib.SPICrypto.Hash.Provider.NetFramework)
          {
            m_CopyLocalDest.Flags2 |= FileTaskRequest.RequestFlags2.HashProvider2008;
          }

          foreach (ActionPath LocalDest in m_CopyLocalDest.ActionPaths.Where(ap => ap != null))
          {
            if (!LocalDest.IsSourcePath)
            {
              if (LocalDest.ActionResult == ActionPath.ActionResults.NoAction)
              {
                if (!OpenDestination(LocalDest, SourceHandle, m_CopyLocalDest.OriginFileTaskId))
                {
                  HadError = true;
                }
                m_TaskRequest.ActionPaths[LocalDest.IdxPath] = LocalDest.Clone();
              }
            }
          }
        }

        // On cancel the method returns false without waiting for the remote tasks it started.
        if (CancelAction)
        {
          return false;
        }

        //--// Now wait for the destinations to be prepped
        if (tasks.Count > 0)
        {
          TimeSpan ttw = TimeSpan.FromMinutes(5);

          // WaitAll gives up after five minutes without throwing for the timeout; tasks still
          // running are handled one by one below.
          Task.WaitAll(tasks.ToArray(), ttw);

          // Tasks are paired with requests by position. This relies on tasks having been added in
          // the same enumeration order of m_CopyRemoteDests.Values.
          int Index = -1;
          foreach (Task<FileTaskRequest> tn in tasks)
          {
            ++Index;
            FileTaskRequest rRequest = m_CopyRemoteDests.Values.ElementAt(Index);

            // A remote that has not answered in time gets every pending destination marked
            // NeedsRetry, with an aborted-operation error. The message names the wait (5 minutes),
            // the server and the action.
            if (!tn.IsCompleted)
            {
              foreach (ActionPath cDest in rRequest.ActionPaths.Where(ap => ap != null))
              {
                //--// Just like batch fallback, let's formulate an error and proceed
                if (!cDest.IsSourcePath && cDest.ActionResult == ActionPath.ActionResults.NoAction)
                {
                  SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, (int)SPIBase.MELRADEXExceptionCodes.OperationAbortedException, false, SPIBase.EventSeverity.Unknown, SPIBase.EventCategory.Undefined, null, "");
                  InvalidateFileCopy(cDest, String.Format(SPIBaseSource.SPI_Msg(5814), ttw.TotalMinutes, cDest.ComServerName, rRequest.FileAction));
                  cDest.ActionResult = ActionPath.ActionResults.NeedsRetry;
                  m_TaskRequest.ActionPaths[cDest.IdxPath] = cDest.Clone();

                  HadError = true;
                }
              }

              continue;
            }

            // A task that faulted also counts as completed, so reading Result rethrows its
            // exception into the outer catch, which records it and returns false.
            FileTaskRequest tn_Result = tn.Result;

            //--// If we found a remote op failed pretty bad let's not move on
            //--// Or if we just couldn't connect, we will fail this copy too
            if (tn_Result.ex != null)
            {
              rRequest.ex = tn_Result.ex;
              if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
              {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SendToRemote failed.  Ex={0}", rRequest.ex), true, true);
              }
              foreach (ActionPath tn_Destination in tn_Result.ActionPaths.Where(ap => ap != null))
              {
                if (tn_Destination.ActionResult == ActionPath.ActionResults.NoAction && tn_Destination.IsSourcePath == false)
                {
                  HadError = true;
                  tn_Destination.ActionResult = ActionPath.ActionResults.FailureParentSystem;
                  tn_Destination.ResultEx = tn_Result.ex;
                  if (tn_Result.ex.EventCategory != SPIBase.EventCategory.ParentActionFailed)
                  {
                    tn_Destination.ActionResult = ActionPath.ActionResults.FailureParentSystem;
                  }

                  //--// This inserts an exceptin at the top level request without 
                  //--// a file id and would be better handled with lower-level support
                  m_TaskRequest.ActionPaths[tn_Destination.IdxPath] = tn_Destination.Clone();
                }
              }
              continue;
            }

            // Merges each non-source, non-skipped destination from the remote reply back into the
            // local request and the remote request.
            foreach (ActionPath tn_Destination in tn_Result.ActionPaths.Where(ap => ap != null))
            {
              if (!tn_Destination.IsSourcePath && (tn_Destination.ActionResult != ActionPath.ActionResults.Skipped))
              {
                //--// Catch only those defaults that are possible
                if (tn_Destination.FileIOGuid == Guid.Empty && tn_Destination.ActionResult != ActionPath.ActionResults.FailureParentSystem && tn_Destination.ResultEx == null)
                {
                  tn_Destination.ActionResult = ActionPath.ActionResults.Failure;
                  tn_Destination.ResultEx = new LandaRia.SPIException(SPIBaseSource.cSPI, true, null, 0,
                    SPIBaseSource.SPI_Msg(4990) + String.Format("FileIOGuid not returned for open for path={0}", tn_Result.FullPath(tn_Destination.IdxPath, false)),
                    SPIBase.EventSeverity.Diagnostic, SPIBase.EventCategory.FileOpenError);
                }

                //--// Rezero the failures because we can try the fallback so we can actually unset this
                if (tn_Destination.ActionResult == ActionPath.ActionResults.Success)
                {
                  tn_Destination.ActionResult = ActionPath.ActionResults.NoAction;
                }
                else if (tn_Destination.ActionResult != ActionPath.ActionResults.NoAction)
                {
                  //--// Set to first cause of the error we encountered and this would then be
                  //--// the error we display to the user in the main log
                  if (tn_Destination.ResultEx == null && tn_Result.ex != null)
                  {
                    tn_Destination.ResultEx = tn_Result.ex;
                  }

                  HadError = true;
                }

                //--// Restore the local Log Id as well as the original request ResultEx nesting and the LogFallbackInfo which we removed on the remote side
                if (m_TaskRequest.ActionPaths[tn_Destination.IdxPath].ResultEx != null)
                {
                  if (tn_Destination.ResultEx != null)
                  {
                    CreatePathEvent(m_TaskRequest.ActionPaths[tn_Destination.IdxPath], tn_Destination.ResultEx.EventSeverity, tn_Destination.ResultEx.EventCategory, "", tn_Destination.ResultEx);
                  }
                  tn_Destination.ResultEx = m_TaskRequest.ActionPaths[tn_Destination.IdxPath].ResultEx;
                }

                // The merged path replaces the local entry; ResultEx is cleared after this clone
                // and before the clone stored in m_CopyRemoteDests.
                m_TaskRequest.ActionPaths[tn_Destination.IdxPath] = tn_Destination.Clone();
                tn_Destination.ResultEx = null;

                //--// Update our Remote FileTaskRequest with the Remote Destination File IDs just in case
                m_CopyRemoteDests[rRequest.ComServerNameUpper].ActionPaths[tn_Destination.IdxPath] = tn_Destination.Clone();
              }
            }
          }
        }

        return HadError == false;
      }
      catch (Exception Ex)
      {
        // Any exception, including one rethrown from a faulted remote task, makes the whole open
        // fail.
        CreateTaskException(Ex);
        HadError = true;
        return false;
      }
      finally
      {
        // The finally block runs on every exit: busy flag cleared, trace exit, then mutex release,
        // including after the cancel return.
        m_RemoteRequestIsBusy = false;
        SPIBaseSource.cSPI.SPIExit(ModuleTraceLevel);
        m_LockCopyDests.ReleaseMutex();
      }
    }
  }
}
