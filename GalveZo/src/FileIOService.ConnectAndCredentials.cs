/*
 * Runs the connect handshake and credential updates for a file I/O service, and decrypts values
 * with the server's private key. It also prepares disk performance counters for throttling.
 * ConnectToService and SetCredentials read the WCF OperationContext on the calling thread and run
 * the real work through RunAsTask. The worker methods set up per-job logging, read header values,
 * check the client's version and product against this agent, and create or update a JobStateItem
 * in the shared m_JobStates dictionary under its lock. Errors come back inside the response object
 * instead of being thrown. ProcessValue and GetSymKey keep decrypted results in mutex-guarded
 * caches whose entries expire after a few minutes.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using GalveZo;
using MELRADEXComServiceBaseLib;
using JalmeDor;
using System.Data;
using SPIComServiceSetLib;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalveDor;
using System.Security;
using JalviLia;
using SPIComConfigLib;
using System.Reflection;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPICryptoLib;
using MELRADEXServiceBusLib;
using static LandaRia.SPIBase;

namespace GalveZo
{
    public partial class FileIOService: SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {

        /// <summary>
        /// Reads OperationContext.Current before handing work to RunAsTask and passes it in
        /// explicitly, so the worker uses the caller's context rather than whatever Current holds
        /// on the thread that runs the lambda.
        /// </summary>
        public FileIOConnectData ConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, FileIOConnectData ClientData)
        {
            OperationContext Context = OperationContext.Current;
            return SPIBaseSource.cSPI.RunAsTask(() => ProcessConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData, Context));
        }

        private FileIOConnectData ProcessConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, FileIOConnectData ClientData, OperationContext Context)
        {
            // Starts at zero so the finally block can call SPIExit even when an exception happens
            // before SPIEnter has returned a value.
            int Etn = 0;
            string HostOrClusterName = "";
            string SessionId = "";
            FileIOConnectData Response = new FileIOConnectData();
            try
            {
                // SQL editor clients log under the service's own task id, not a per-job one, so
                // their entries go to the service log.
                if (((SPIProgramIds)Type == SPIProgramIds.SqlEditor || (SPIProgramIds)Type == SPIProgramIds.SqlEditor_MT)) {
                    JobDisplayId = FileIOGlobals.g_ServiceLogTaskId;
                }
                // A non-empty display id makes this call log under that job. The file name prefix
                // is set only when the id differs from the service id, so SQL editor connections,
                // whose id was just replaced with the service id, keep the service log's naming.
                if ((JobDisplayId ?? "").Length > 0) {
                    SPIBaseSource.cSPI.LogTaskId = JobDisplayId;
                    SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
                    if (JobDisplayId != FileIOGlobals.g_ServiceLogTaskId) {
                        SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = JobDisplayId + " FileIO";
                    }
                    // The log is started only when the service trace flags include ServiceStart.
                    // Memory statistics start only when MemoryUsage is also set. Wrap tracing
                    // passes 1000 as the last LogStart argument instead of 0.
                    if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ServiceStart) != SPIEnums.LogDetailLevels.None) {
                        SPIBaseSource.cSPI.cSPILog.DetailLevel = (int)m_ServiceTraceFlags;
                        if (m_ServiceUsingWrapTrace) {
                            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                        } else {
                            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
                        }
                        if ((m_ServiceTraceFlags & SPIEnums.LogDetailLevels.MemoryUsage) != SPIEnums.LogDetailLevels.None) {
                            SPIBaseSource.cSPI.cSPILog.MemoryStatsStart();
                        }
                    }
                } else {
                    SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                }

                // The value SPIEnter returns must reach SPIExit in the finally block, so every
                // path through this method, including the error path, ends with a matching exit.
                Etn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessConnectToService");

                string ClientMachine = "";
                Guid SourceId = default;
                // Fills SourceId, SessionId and ClientMachine from the captured context's headers.
                // SessionId is set this early so the error message built in the catch block can
                // include it.
                ComServiceItem ServiceItem = ExtractHeaderValues(ref SourceId, ref SessionId, ref ClientMachine, Context);

                // A null ClientData cannot be defaulted, so it throws. The catch block below turns
                // that into ExData on the response instead of a fault.
                if (ClientData == null) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("ClientData is Nothing", true, true);
                    }
                    throw new SPIException(SPIBaseSource.cSPI, null, 0, "Missing ClientData when connecting. ", EventSeverity.Severe, EventCategory.Communication, "");
                }
                // Missing client fields get defaults here: the header's machine name, the JobId
                // argument, and the FileIOAgent product. Later steps rely on these values: the
                // host name check, matching jobs by JobKey, and the product compatibility test.
                if ((ClientData.ComputerName ?? "").Length == 0) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("ComputerName was missing.", true, true);
                    }
                    ClientData.ComputerName = ClientMachine;
                }
                if (ClientData.JobKey == Guid.Empty) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("JobKey was missing.", true, true);
                    }
                    ClientData.JobKey = JobId;
                }

                if ((int)ClientData.ProductId == 0) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("ProductId was missing.", true, true);
                    }
                    ClientData.ProductId = ProductIds.FileIOAgent;
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}", ClientMachine, SourceId, SessionId) + (Environment.NewLine + string.Format("Type={0}, AccessName={1}, JobId={2}, JobDisplayId={3}", (SPIProgramIds)Type, AccessName, JobId.ToString(), JobDisplayId)) + Environment.NewLine + "ClientData with SPIComServiceSetLib Version: " + Environment.NewLine + ClientData.ToString(), true, true);
                }

                // Stays empty when there is no context or no remote endpoint property. An empty
                // value skips the sender IP validation further down.
                string ClientSourceString = "";
                if (Context != null) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Callback Channel.State={0}", Context.Channel.State), true, true);
                    }
                    // Only Opened or Opening callback channels are accepted. Any other state, such
                    // as Closed or Faulted, fails the connect.
                    if (Context.Channel.State != CommunicationState.Opened && Context.Channel.State != CommunicationState.Opening) {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, "Unable to process connect request. Callback channel is closed. ", EventSeverity.Severe, EventCategory.Communication, "");
                    }
                    MessageProperties Props = Context.IncomingMessageProperties;
                    if (Props.Keys.Contains(RemoteEndpointMessageProperty.Name)) {
                        var RemoteEP = (RemoteEndpointMessageProperty)Props[RemoteEndpointMessageProperty.Name];
                        ClientSourceString = RemoteEP.Address;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ConnectToService requested from {0}:{1}", ClientSourceString, RemoteEP.Port), true, true);
                        }
                    }
                }
                HostOrClusterName = ClientData.ComputerName ?? "";

                // The response's identity fields are filled before the version and product checks,
                // so a rejected client still gets this agent's product and version in the reply,
                // next to the ExData the catch block adds.
                Response.ProductId = SPIBaseSource.cSPI.SPI_ProductId;
                Response.ProgramId = SPIBaseSource.cSPI.SPIProgramId;
                Response.VersionString = SPIBaseSource.SPI_AssemblyFileVersion();
                Response.VersionInt = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(Response.VersionString));
                Response.Flags = FileIOConnectData.ConnectFlags.None;
                Response.PublicCert = "";

                {
                    // The minimum client version is built from the bytes 9, 0, 1, 1 with the same
                    // BytesToInt conversion used for this agent's VersionInt. ClientMustUpgrade is
                    // set on Response before the throw, so the flag survives in the returned
                    // object.
                    int clientMinVer = SPIBaseSource.cSPI.BytesToInt(new byte[] { 9, 0, 1, 1 });
                    if (ClientData.VersionInt < clientMinVer) {
                        Response.Flags |= FileIOConnectData.ConnectFlags.ClientMustUpgrade;
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, SPIBaseSource.SPI_Msg(5795), EventSeverity.Severe, EventCategory.Version, "");
                    }
                }

                //is this box mft version ?
                //mft version must connect to mft version on same box
                if (SPIBaseSource.cSPI.IsMFT) {
                    // The two branches mirror each other. An MFT agent accepts only the eCloudMFT,
                    // SupportCenter and ReceivedFiles products, and a non-MFT agent rejects
                    // exactly those three. Any other mix fails with a Version-category exception
                    // naming both products and this machine.
                    if (ClientData.ProductId != ProductIds.eCloudMFT
                            && ClientData.ProductId != ProductIds.SupportCenter
                            && ClientData.ProductId != ProductIds.ReceivedFiles) {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The client product ({0}) is not compatible with " + "the agent product ({1}) on {2}. ", SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(ClientData.ProductId), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBaseSource.cSPI.SPI_ProductId), MachineName.LocalMachine.ComputerName), EventSeverity.Severe, EventCategory.Version, "");
                    }
                } else if ((ClientData.ProductId == ProductIds.eCloudMFT ||
                       ClientData.ProductId == ProductIds.SupportCenter ||
                       ClientData.ProductId == ProductIds.ReceivedFiles)) {
                    throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The client product ({0}) is not compatible with " + "the agent product ({1}) on {2}. ", SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(ClientData.ProductId), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBaseSource.cSPI.SPI_ProductId), MachineName.LocalMachine.ComputerName), EventSeverity.Severe, EventCategory.Version, "");
                }

                Response.ComputerName = MachineName.LocalMachine.ComputerName;
                // The public certificate is sent only when a server private key exists and the
                // local machine name equals the cluster name, compared without regard to case.
                // Otherwise PublicCert stays empty.
                if ((MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey ?? "").Length > 0 && MachineName.LocalMachineName.ToUpperInvariant() == MachineName.LocalMachineClusterName.ToUpperInvariant()) {
                    Response.PublicCert = MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPublicKey;
                }

                // Sender IP validation runs only when the remote address is known. A known address
                // with no host name is treated as a Critical security error, not defaulted.
                if ((ClientSourceString ?? "").Length > 0) {
                    if ((HostOrClusterName ?? "").Length == 0) {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, "Machine identification is missing. ", EventSeverity.Critical, EventCategory.Security, "");
                    }
                    m_ServiceSet.clsSPIComConfig.ValidateSendersIPAddress(HostOrClusterName, ClientSourceString);
                }

                // A VersionInt of zero means the client reported no version, so the agent version
                // recorded on ServiceItem is left unchanged.
                if (ClientData.VersionInt != 0) {
                    //capture what version the client is running
                    ServiceItem.SetAgentVersion(ClientData.VersionInt);
                }
                ServiceItem.ClientType = (SPIProgramIds)Type;

                // When the client reports GoodCertificate and is not a SQL editor, earlier
                // callbacks for the same SourceId are dropped before the new context is saved.
                // SourceId is passed by reference to SaveOperationContext, so that call may change
                // it.
                if (Context != null) {
                    //clear out any old callbacks that might exist if the service connected from another box or in some way ack was missed last time
                    if ((ClientData.Flags & FileIOConnectData.ConnectFlags.GoodCertificate) != FileIOConnectData.ConnectFlags.None
                            && ((SPIProgramIds)Type != SPIProgramIds.SqlEditor && (SPIProgramIds)Type != SPIProgramIds.SqlEditor_MT)) {
                        ServiceItem.FileIODropCallbacksForSourceId(SourceId);
                    }
                    ServiceItem.SaveOperationContext(Context, ref SourceId, ClientData.VersionInt, ClientData.ProgramId);
                }

                //Main logic per JobId
                bool LogNewJobState = false;
                JobStateItem JobState = null;
                JobStateItem OldJobToDispose = null;

                // SQL editor connections skip job tracking entirely, so JobState stays null and
                // neither the throttle nor the cleanup steps below run for them.
                switch ((SPIProgramIds)Type) {
                    case SPIProgramIds.SqlEditor:
                    case SPIProgramIds.SqlEditor_MT: {
                            //don't need job tracking when SQL is connecting
                            break;
                        }

                    default: {
                            // Lookup, replacement of an older job, insertion and the JobKey and
                            // timestamp updates all happen under the m_JobStates lock, so two
                            // connects for the same JobId cannot both add an entry.
                            lock (m_JobStates) {
                                if (! m_JobStates.TryGetValue(JobId, out JobState)) {
                                    // A different JobId that carries the same JobKey as this
                                    // client counts as an older run of the same job. Only the
                                    // first such entry is taken out of the dictionary here. It is
                                    // disposed later, outside the lock.
                                    if (ClientData.JobKey != Guid.Empty) {
                                        foreach (JobStateItem JSI in m_JobStates.Values) {
                                            if (JSI.JobKey == ClientData.JobKey && JSI.JobId != JobId) {
                                                OldJobToDispose = JSI;
                                                m_JobStates.Remove(OldJobToDispose.JobId);
                                                break;
                                            }
                                        }
                                    }
                                    // New jobs start with MaxNetLoad 100. SaveJobInfo later
                                    // divides this by 100, so a new job is registered with a load
                                    // factor of 1.0.
                                    JobState = new JobStateItem(JobId);
                                    JobState.JobDisplayId = JobDisplayId;
                                    JobState.MaxNetLoad = 100;
                                    JobState.WinId = null;
                                    string UserIdName = "(not allowed)";
                                    // The caller's Windows identity is kept only if it is
                                    // authenticated and is not anonymous, guest or system.
                                    // Anything else leaves WinId null. UserIdName exists only for
                                    // the log line and reads "(not allowed)" when the flag is
                                    // absent.
                                    if ((ClientData.Flags & FileIOConnectData.ConnectFlags.UseWindowsCredential) != FileIOConnectData.ConnectFlags.None) {
                                        JobState.UseWindowsCredential = true;
                                        JobState.UseLocalSystemCredential = false;
                                        UserIdName = "(not available)";
                                        // Failing to read the identity is recorded with
                                        // SPI_ErrAttach but does not fail the connect. The job is
                                        // then created with a null WinId.
                                        try {
                                            if (ServiceSecurityContext.Current != null) {
                                                JobState.WinId = ServiceSecurityContext.Current.WindowsIdentity;
                                                if (JobState.WinId != null) {
                                                    if (JobState.WinId.IsAnonymous || JobState.WinId.IsGuest || JobState.WinId.IsSystem || !JobState.WinId.IsAuthenticated) {
                                                        JobState.WinId = null;
                                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Invalid Windows account passed that will be ignored. ", true, true);
                                                        }
                                                    } else {
                                                        UserIdName = JobState.WinId.Name;
                                                    }
                                                }
                                            }
                                        } catch (Exception ex3) {
                                            JobState.WinId = null;
                                            SPIBaseSource.cSPI.SPI_ErrAttach(0, "Error accessing Windows Identity. ", false, -1, false, 0, 0, ex3);
                                        }
                                    }
                                    LogNewJobState = true; //start a new state so we can log when done
                                    m_JobStates.Add(JobId, JobState);
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Created new JobState. m_JobStates.Count={0:n0}, ServerName={1}, RequestersIdentityName={2}", m_JobStates.Count, HostOrClusterName, UserIdName) + Environment.NewLine + JobState.ToString(), true, true);
                                    }
                                } else if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("JobState already exists for {0}.", HostOrClusterName), true, true);
                                }
                                // Runs for both new and existing jobs: JobKey is overwritten with
                                // the client's key, and LastJobReference is refreshed with the
                                // current UTC time.
                                JobState.JobKey = ClientData.JobKey;
                                JobState.LastJobReference = DateTime.UtcNow;
                            }

                            break;
                        } // Default

                } // switch


                // Throttle information is saved only for a job created during this call.
                // Reconnects to an existing JobState do not register it again.
                if (LogNewJobState) {
                    MELRADEXThrottle.cMELRADEXThrottle.SaveJobInfo(JobId, JobDisplayId, 0d, JobState.MaxNetLoad / 100d);
                }

                //Cleanup any old job that has the same key but new job id
                if (OldJobToDispose != null) {
                    // The old job is already out of m_JobStates. Disposal runs on a long-running
                    // task so the connect reply does not wait for it. LogTaskId is copied into a
                    // local first because the task runs on another thread, and it must log under
                    // this call's task id.
                    DropJobStateFromList(OldJobToDispose.JobId, false);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Starting Task to dispose of old JobId={0}", OldJobToDispose.JobId), true, true);
                    }
                    string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                    SPIBaseSource.cSPI.StartNewTask(() =>
{
                    SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                    OldJobToDispose.Dispose();
                }, TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception ex2) {
                // Any failure above, including the version, product and IP checks, becomes ExData
                // with error number 1010 and Error severity. The partly filled Response is still
                // returned.
                SPIBaseSource.SPI_AssertErrAttach(ex2);
                Response.ExData = new MELRADEXExceptionData(ex2);
                Response.ExData.ErrNumber = 1010;
                Response.ExData.EventSeverity = EventSeverity.Error;
                Response.ExData.EventCategory = EventCategory.FileIOService;
                Response.ExData.Message = string.Format("Exception caught connecting for session {0}. ", SessionId) + SPIException.SPI_ExceptionMessage(ex2);
            } finally {
                // The response is logged on every path, success or failure, before the matching
                // SPIExit.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Response with GalveZo Version: " + Environment.NewLine + Response.ToString(), true, true);
                }
                SPIBaseSource.cSPI.SPIExit(Etn);
            }

            return Response;
        }

        /// <summary>
        /// Values shorter than three characters or not starting with "*7" are returned unchanged. A
        /// null value comes back as null, and "*7" on its own also comes back as is. Otherwise the
        /// text after the two-character marker is treated as Base64 ciphertext for the server's
        /// private key.
        /// </summary>
        internal string ProcessValue(string Item)
        {
            string RetVal = null;
            if (((Item ?? "").Length < 3) || !Item.StartsWith("*7")) {
                return Item;
            }
            // Without a server private key, an encrypted value cannot be read, so this throws
            // before taking the cache mutex.
            if (string.IsNullOrEmpty(MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey)) {
                throw new InvalidOperationException(SPIBaseSource.SPI_Msg(5796));
            }
            // The mutex serializes cache lookups, decryption and cleanup, so the same ciphertext
            // is never decrypted and added twice at once. Adding it twice would make the Add call
            // throw.
            using (new SPIMutexWait(ProcessValue_LockSavedEKeys)) {
                EKeySave deSaveObj = null;
                // A cache hit returns the stored plaintext and pushes its expiry four minutes past
                // now, so values in steady use never expire. SPIEnter is not called on this path.
                if (ProcessValue_SavedEKeys.TryGetValue(Item, out deSaveObj)) {
                    deSaveObj.ExpireTime = DateTime.UtcNow.AddMinutes(4d);
                    return deSaveObj.Result;
                }
                int Etn = 0;
                try {
                    Etn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);
                    SPICrypto.Data DecryptData = new SPICrypto.Data { Base64 = Item.Substring(2) };
                    using (SPICrypto.Asymmetric EncryCrypto = new SPICrypto.Asymmetric()) {
                        RetVal = EncryCrypto.Decrypt(DecryptData, MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey).Text;
                        deSaveObj = new EKeySave();
                        deSaveObj.ExpireTime = DateTime.UtcNow.AddMinutes(4d);
                        deSaveObj.Result = RetVal;
                        ProcessValue_SavedEKeys.Add(Item, deSaveObj);
                    }

                    // Expired entries are swept at most once every five minutes, and only during a
                    // cache miss. The keys are copied with ToList first because the dictionary
                    // cannot be changed while it is being enumerated.
                    DateTime CurTime = DateTime.UtcNow;
                    if (CurTime >= ProcessValue_NextRemove) {
                        ProcessValue_NextRemove = CurTime.AddMinutes(5d);
                        foreach (string KEKObj in ProcessValue_SavedEKeys.Where(eq => eq.Value.ExpireTime < CurTime).Select(c => c.Key).ToList()) {
                            ProcessValue_SavedEKeys.Remove(KEKObj);
                        }
                    }
                } catch (System.Security.Cryptography.CryptographicException ex) {
                    throw new SPIException(SPIBaseSource.cSPI, ex, 0, string.Format("The encryption certificate on {0} appears to have been changed, causing credentials to be rejected. ", MachineName.LocalMachine.ComputerName) + "You must re-enter your credentials for this machine to resolve this issue. ", EventSeverity.Severe, EventCategory.Encryption, "");
                } catch (Exception ex2) {
                    SPIBaseSource.SPI_AssertErrAttach(ex2);
                    throw;
                } finally {
                    SPIBaseSource.cSPI.SPIExit(Etn);
                }
            }

            return RetVal;
        }

        /// <summary>
        /// Same caching pattern as ProcessValue, but the whole argument is Base64 ciphertext with
        /// no marker. The cache is checked before the private key, so keys decrypted earlier are
        /// still returned even if the key is no longer set. Cached hits return the same
        /// SPICrypto.Data instance to every caller.
        /// </summary>
        internal SPICrypto.Data GetSymKey(string EncryptedSymKey)
        {
            SPICrypto.Data RetVal = null;

            using (new SPIMutexWait(GetSymKey_LockSavedKeys)) {
                KeySave SavedKey = null;
                if (GetSymKey_SavedKeys.TryGetValue(EncryptedSymKey, out SavedKey)) {
                    SavedKey.ExpireTime = DateTime.UtcNow.AddMinutes(4d);
                    return SavedKey.SymKeyData;
                }
                if (string.IsNullOrEmpty(MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey)) {
                    throw new InvalidOperationException(SPIBaseSource.SPI_Msg(5796));
                }
                var decryptSymData = new SPICrypto.Data();
                decryptSymData.Base64 = EncryptedSymKey;
                // Unlike ProcessValue, decryption errors here are not caught, so a
                // CryptographicException reaches the caller as is, and the cache entry is not
                // added.
                using (SPICrypto.Asymmetric decr = new SPICrypto.Asymmetric()) {
                    RetVal = decr.Decrypt(decryptSymData, MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey);
                    SavedKey = new KeySave { ExpireTime = DateTime.UtcNow.AddMinutes(4d), SymKeyData = RetVal };
                    GetSymKey_SavedKeys.Add(EncryptedSymKey, SavedKey);
                }

                // Expired keys are swept at most every five minutes, on a cache miss, using a
                // snapshot of keys taken before anything is removed.
                DateTime CurTime = DateTime.UtcNow;
                if (CurTime >= GetSymKey_NextRemove) {
                    GetSymKey_NextRemove = CurTime.AddMinutes(5d);
                    foreach (string KEKObj in GetSymKey_SavedKeys.Where(eq => eq.Value.ExpireTime < CurTime).Select(c => c.Key).ToList()) {
                        GetSymKey_SavedKeys.Remove(KEKObj);
                    }
                }
            }


            return RetVal;
        }

        /// <summary>
        /// Like ConnectToService, reads the OperationContext on the calling thread and passes it to
        /// the worker that RunAsTask runs.
        /// </summary>
        public MELRADEXExceptionData SetCredentials(MELRADEXCredentials Credentials)
        {
            OperationContext Context = OperationContext.Current;
            return SPIBaseSource.cSPI.RunAsTask(() => ProcessSetCredentials(Credentials, Context));
        }

        /// <summary>
        /// Returns null on success, or exception data on failure. Nothing is thrown back to the
        /// client.
        /// </summary>
        private MELRADEXExceptionData ProcessSetCredentials(MELRADEXCredentials Credentials, OperationContext Context)
        {
            MELRADEXExceptionData SetCredentials_ExData = null;
            int Etn = 0;
            int OrigBufferedLinesMax = 0;
            try {
                // Credentials is dereferenced before anything else. A null argument raises an
                // exception here, which the catch block turns into the returned exception data.
                SPIBaseSource.cSPI.LogTaskId = Credentials.JobDisplayId;
                OrigBufferedLinesMax = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax;
                // BufferedLinesMax is switched to the service bus default for this call. The
                // finally block restores the value captured just above.
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
                Etn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessSetCredentials");
                string ClientMachine = "";
                string SessionId = "";
                Guid SourceId = default;
                // Header values come from the captured context, as in the connect path.
                // ServiceItem's latency is then updated from the request.
                ComServiceItem ServiceItem = ExtractHeaderValues(ref SourceId, ref SessionId, ref ClientMachine, Context);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}", ClientMachine, SourceId, SessionId) + Environment.NewLine + string.Format("This File I/O AgentVersion={0}", SPIBaseSource.SPI_AssemblyFileVersion()) + (Environment.NewLine + Credentials).ToString(), true, true);
                }
                ServiceItem.Latency = Credentials.Latency;

                //First, update the agent DB
                if ((Credentials.ConnectionDB ?? "").Length > 0) {
                    var DB = new DBAgentConfig();
                    using (var sr = new StringReader(Credentials.ConnectionDB)) {
                        DB.ReadXml(sr);
                    }
                    m_ServiceSet.clsSPIComConfig.MergeConfiguration(DB, ClientMachine);
                }

                //Find the job for this id
                JobStateItem TheJob = null;
                // Only the lookup is done under the m_JobStates lock. The changes made to TheJob
                // afterwards happen outside it.
                lock (m_JobStates) {
                    m_JobStates.TryGetValue(Credentials.JobId, out TheJob);
                }
                // An unknown JobId is not an error. The request then only updates latency and the
                // merged configuration.
                if (TheJob != null) {

                    // Logging that ProcessConnectToService may have started is stopped when the
                    // job has not asked for tracing and the service trace flags lack ServiceStart.
                    if (! TheJob.TraceRequestReceived && (m_ServiceTraceFlags & SPIEnums.LogDetailLevels.ServiceStart) == SPIEnums.LogDetailLevels.None) {
                        SPIBaseSource.cSPI.cSPILog.LogStop();
                    }

                    // AddFileIOAccount switches the job to Windows credentials and stores the
                    // caller's identity under the same rules as the connect path: anonymous,
                    // guest, system or unauthenticated identities become null, and read errors are
                    // recorded without failing the request.
                    if ((Credentials.Flags & MELRADEXCredentials.CredentialsFlags.AddFileIOAccount) != MELRADEXCredentials.CredentialsFlags.None) {
                        string UserIdName = "(not allowed)";
                        TheJob.UseWindowsCredential = true;
                        TheJob.UseLocalSystemCredential = false;
                        UserIdName = "(not available)";
                        try {
                            if (ServiceSecurityContext.Current != null) {
                                TheJob.WinId = ServiceSecurityContext.Current.WindowsIdentity;
                                if (TheJob.WinId != null) {
                                    if (TheJob.WinId.IsAnonymous || TheJob.WinId.IsGuest || TheJob.WinId.IsSystem || !TheJob.WinId.IsAuthenticated) {
                                        TheJob.WinId = null;
                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Invalid Windows account passed that will be ignored. ", true, true);
                                        }
                                    } else {
                                        UserIdName = TheJob.WinId.Name;
                                    }
                                }
                            }
                        } catch (Exception ex4) {
                            TheJob.WinId = null;
                            SPIBaseSource.cSPI.SPI_ErrAttach(0, "Error accessing Windows Identity. ", false, -1, false, 0, 0, ex4);
                        } finally {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("RequestersIdentityName={0}", UserIdName), true, true);
                            }
                        }
                    }

                    if (Credentials.Credentials != null) {
                        foreach (MELRADEXCredential Cred in Credentials.Credentials) {
                            if (Cred.MachineNameUpper == MachineName.LocalMachine.ComputerNameUpper) {
                                break;
                            }
                        }
                    }
                }
            } catch (Exception ex5) {
                // The exception is attached to the error log and returned to the client, with its
                // message prefixed so it reads as a SetCredentials failure.
                SPIBaseSource.SPI_AssertErrAttach(ex5);
                SetCredentials_ExData = new MELRADEXExceptionData(ex5);
                SetCredentials_ExData.Message = "SetCredentials request failed. " + SetCredentials_ExData.Message;
            } finally {
                SPIBaseSource.cSPI.SPIExit(Etn);
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = OrigBufferedLinesMax;
            }

            return SetCredentials_ExData;
        }

        /// <summary>
        /// Binds performance counters for one drive's LogicalDisk instance. Drive must match the
        /// trimmed, upper-cased instance name, so "C:" matches the instance "C:", while "c:"
        /// matches nothing and "_Total" fails the colon test.
        /// </summary>
        private void InitializeDiskThrottling(string Drive, DiskThrottleInfo DiskThrottleInfo)
        {
            int Etn = 0;
            try {
                Etn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InitializeDiskThrottling");
                string CategoryName = "LogicalDisk";
                // When the category does not exist on this machine, or no instance matches, no
                // counters are created, yet Initializing is still cleared.
                if (PerformanceCounterCategory.Exists(CategoryName, MachineName.LocalMachine.ComputerName)) {
                    var PCC = new PerformanceCounterCategory(CategoryName);

                    string[] InstanceNames = PCC.GetInstanceNames();
                    foreach (string InstanceName in InstanceNames) {
                        if ((InstanceName.Substring(1, 1) == ":" && InstanceName.TrimEnd().ToUpperInvariant() == Drive)) {
                            DiskThrottleInfo.CounterName = InstanceName.Trim();
                            DiskThrottleInfo.DesiredMsPerIO = 0d;
                            // Appends the drive to the existing mutex name, so each drive gets its
                            // own lock name. Running this twice on the same object would append
                            // the drive again.
                            DiskThrottleInfo.LockDrive.MutexName += Drive;
                            DiskThrottleInfo.WMITransPerSec = new PerformanceCounter(CategoryName, @"Disk Transfers/sec", InstanceName);
                            DiskThrottleInfo.WMISecsPerTransfer = new PerformanceCounter(CategoryName, @"Avg. Disk sec/Transfer", InstanceName);
                            DiskThrottleInfo.WMIDiskBytesPerSecond = new PerformanceCounter(CategoryName, @"Disk Bytes/sec", InstanceName);
                            DiskThrottleInfo.WMIDiskQueueLength = new PerformanceCounter(CategoryName, "Current Disk Queue Length", InstanceName);
                            //all of these counters always return zero first time called
                            DiskThrottleInfo.WMITransPerSec.NextValue();
                            DiskThrottleInfo.WMISecsPerTransfer.NextValue();
                            DiskThrottleInfo.WMIDiskBytesPerSecond.NextValue();
                            DiskThrottleInfo.WMIDiskQueueLength.NextValue();
                            // IntervalStart is set under the object's lock, after the priming
                            // reads, so the first measured interval starts once the counters are
                            // ready.
                            lock (DiskThrottleInfo) {
                                DiskThrottleInfo.IntervalStart = SPIStdBaseWLib.SPIBaseW.HighResTimer();
                            }
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("WMI CategoryName={0}, InstanceName={1} initialized.", CategoryName, InstanceName), true, true);
                            }
                            break;
                        }
                    }
                }
                // This line is not reached if an exception is thrown earlier. In that case
                // Initializing keeps its previous value, and the error is only attached to the
                // error log.
                DiskThrottleInfo.Initializing = false;
            } catch (Exception ex) {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(Etn);
            }
        }
    }

}
