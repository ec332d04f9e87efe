#region Using directives
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Security.Permissions;
using LandaRia;
using VelvaTec;
using System.Threading.Tasks;
using SPIStdEnumLib;
using System.IO.Pipes;
#endregion

namespace VelvaTec
    {
    // Class: SPIEFSStream
    // Purpose: This class is used to read and write data from/to EFS directly.
    public class SPIEFSStream : Stream
        {
        #region Data_Members
        /// <summary>
        /// This is the opaque context from OpenEncryptedFileRaw. It is non-zero only between a
        /// successful OpenFile and Dispose.
        /// </summary>
        IntPtr m_pvEFSContext = IntPtr.Zero;
        IntPtr m_CallbackContext = IntPtr.Zero;
        IntPtr m_EFSBuffer = IntPtr.Zero;
        /// <summary>
        /// This is the read or write cursor inside the EFS-owned buffer. It is valid only while the
        /// callback thread is parked on m_ReturnToEFS.
        /// </summary>
        IntPtr m_NextEFSByte = IntPtr.Zero;
        SPIEnums.AccessFlags m_AccessType;
        int m_EFSBufferLength;
        int m_EFSBytesRemaining;
        bool m_EOF;
        bool m_IOStarted;
        long m_CurFilePosition;
        ManualResetEvent m_EFSReturned = new System.Threading.ManualResetEvent(false);    // EFS  has returned some data
        ManualResetEvent m_ReturnToEFS = new System.Threading.ManualResetEvent(false);    // When set, tells EFS to exit or read next.
        // This protects the disposal of the object until the final read or write request services.
        ManualResetEvent m_EFSIOExited = new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// This is the last DataLength returned to EFS by the write callback. 0 means the import
        /// was ended normally.
        /// </summary>
        int m_LastWriteDataLength;
        bool m_EFSReturnedTimeout;  // True if waiting on m_EFSReturned timed out
        bool m_ReturnToEFSTimeout;  // True if waiting on m_ReturnToEFS timed out
        bool m_EFSIOExitedTimeout;  // True if waiting on m_EFSIOExited timed out
        bool m_Closing;             // True once the end marker is sent or a read is stopped early
        Exception m_WriteFailure;   // Failure of the raw import, reported by Dispose
        SPIException m_Exception;
        string m_LogId = "";
        const string ModuleName = "SPIEFSStream";
        // Win32 error codes returned to EFS from the callbacks.
        const int ERROR_INVALID_FUNCTION = 1;
        const int ERROR_INTERNET_TIMEOUT = 12002;
        #endregion

        #region Public_Properties
        public override bool CanRead
            {
            get
                {
                bool RetBool = false;
                if ((((int)m_AccessType & (int)SPIEnums.AccessFlags.GENERIC_READ) != 0))
                    RetBool = true;
                return RetBool;
                }
            }
        public override bool CanSeek
            {
            get
                {
                // EFS does not support random seek
                return false;
                }
            }
        public override bool CanWrite
            {
            get
                {
                bool RetBool = false;
                if ((((int)m_AccessType & (int)SPIEnums.AccessFlags.GENERIC_WRITE) != 0))
                    RetBool = true;
                return RetBool;
                }
            }
        public override void Flush()
            {
            // No buffering is used, nothing to do.
            }
        public override long Length
            {
            get
                {
                long RetLong = 0;
                // While reading, the total length is unknown until EOF, so 0 is reported. While
                // writing, the length is the number of bytes written so far.
                if (this.CanWrite)
                    RetLong = m_CurFilePosition;
                return RetLong;
                }
            }
        
        // Propery to return Position
        public override long Position
            {
            get 
                {
                return this.m_CurFilePosition;
                }
            set 
                {
                throw new NotSupportedException("Seeking not supported for EFS files.");
                }
            }
        // Property to return EOF state
        public bool EOF
            {
            get { return m_EOF; }
            }
        #endregion

        public SPIEFSStream()
            : base () 
            {
            }

        #region Public_Methods
        // Class: SPIEFSStream
        // Purpose: This Open calls OpenEncryptedFileRaw to open the file for the caller.
        public WinAPIs.APIErrors OpenFile(string FilePath, SPIEnums.AccessFlags DesiredAccess)
            {
            WinAPIs.APIErrors RetCode = WinAPIs.APIErrors.ERROR_SUCCESS;
            WinAPIs.APIErrors DWord = (WinAPIs.APIErrors.ERROR_NOT_SUPPORTED);
            int iReturn = 0;
            try
                {
                iReturn = SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.EFSOpenFile", SPIBase.EnterExitTraceLevels.Normal);
                m_AccessType = DesiredAccess;
                // Reading opens the file for raw export with no flags. Any other access creates
                // the file for import and overwrites an existing file.
                if ((((int)DesiredAccess & (int)SPIEnums.AccessFlags.GENERIC_READ) != 0))
                    {
                    RetCode = (WinAPIs.APIErrors)WinAPIs.OpenEncryptedFileRaw(FilePath, 0, ref m_pvEFSContext);
                    }
                else
                    {
                    // Create for overwrite file if exists.
                    RetCode = (WinAPIs.APIErrors)WinAPIs.OpenEncryptedFileRaw(FilePath, (int)EFSOpenFlags.CREATE_FOR_IMPORT, ref m_pvEFSContext);
                    }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("OpenEncryptedFileRaw completed with error code:{0:x}", RetCode), true, true);
                }
            catch (Exception ex)
                {
                // The context is cleared so that Dispose does not close a handle that was never
                // opened. The exception is rethrown, so the return value applies only when no
                // exception occurs.
                RetCode = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                m_pvEFSContext = IntPtr.Zero;
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
                }
            finally
                {
                DWord = RetCode;
                SPIBaseSource.cSPI.SPIExit(iReturn);
                }
            return DWord;
            }

        [Flags]
        public enum EFSOpenFlags
            {
            CREATE_FOR_IMPORT = 0x00000001,
            CREATE_FOR_DIR = 0x00000002,
            OVERWRITE_HIDDEN = 0x00000004,
            EFSRPC_SECURE_ONLY = 0x00000008,
            }
        /// <summary>
        /// Synchronous Read to by-pass EFS buffering.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            {
            int DWord = 0;
            int iReturn = 0;
            int BytesRead = 0;
            int Offset = offset;
            try
                {
                iReturn = SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.Read", SPIBase.EnterExitTraceLevels.Normal);

                // Capture the logid from the calling task and then use this id in child tasks
                m_LogId = SPIBaseSource.cSPI.LogTaskId;

                // execute the following code in a separate task so we can implement our own context (e.g., for impersonation)

                if (!m_IOStarted) SPIBaseSource.cSPI.StartNewTask(EFSReadFile, TaskCreationOptions.LongRunning);

                int BytesToCopy = count;
                while (BytesToCopy > 0)
                    {
                    // if nos data, we need to get some from EFS
                    if (m_EFSBytesRemaining == 0)
                        {
                        if (m_EOF)
                            break;
                        
                        // Tell EFS to return and get more data
                        if (!m_IOStarted)
                            m_IOStarted = true;
                        else
                            m_ReturnToEFS.Set();

                        TimeSpan TimeOut = TimeSpan.FromSeconds(60.0);
                        // This waits for either EFSReadCallback or an error to deliver data. If
                        // nothing arrives within 60 seconds, m_EFSReturnedTimeout is set, and
                        // Dispose uses it to decide whether the event may be disposed.
                        if (m_EFSReturned.WaitOne(TimeOut) == false)
                            {
                            // Signal that the wait timed out
                            m_EFSReturnedTimeout = true;
                            string sMsg = String.Format(SPIBaseSource.SPI_Msg(5822), TimeOut.TotalSeconds)
;
                            // Throw a managed exception instead of a native
                            throw new SPIException(SPIBaseSource.cSPI, sMsg, 0);
                            }

                        // Set the event back to non-signalled state.
                        m_EFSReturned.Reset();

                        // Throw any exception detected.
                        if (m_Exception != null)
                            {
                            SPIBaseSource.SPI_AssertErrAttach(m_Exception, "", "");
                            throw m_Exception;
                            }

                        // The pointer stays valid only while the callback is parked on
                        // m_ReturnToEFS. The copy below must finish before m_ReturnToEFS is set
                        // again.
                        m_NextEFSByte = m_EFSBuffer;
                        m_EFSBytesRemaining = m_EFSBufferLength;

                        // Check for EOF
                        if (m_EFSBufferLength == 0)
                            {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Setting Read EOF", true, true);
                            m_EOF = true;
                            break;
                            }
                        }

                    // This copies the smaller of what the native buffer still holds and what the
                    // caller asked for. For example, with 4,096 bytes left in the native buffer
                    // and count 1,000, it copies 1,000 and leaves 3,096 for the next Read.
                    int CopyLength = m_EFSBytesRemaining;
                    if (CopyLength > BytesToCopy)
                        CopyLength = BytesToCopy;
                    Marshal.Copy(m_NextEFSByte, buffer, Offset, CopyLength);

                    // Update pointers and counters
                    m_NextEFSByte = m_NextEFSByte + CopyLength;
                    Offset = checked(Offset + CopyLength);
                    m_EFSBytesRemaining = checked(m_EFSBytesRemaining - CopyLength);
                    BytesRead = checked(BytesRead + CopyLength);
                    BytesToCopy = checked(BytesToCopy - CopyLength);

                    // Update offset into the file
                    m_CurFilePosition = checked(m_CurFilePosition + CopyLength);

                    } // end while
                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
                }
            finally
                {
                DWord = BytesRead;
                SPIBaseSource.cSPI.SPIExit(iReturn);
                }
             return DWord;
            }

        /// <summary>
        /// This runs on its own task. ReadEncryptedFileRaw calls EFSReadCallback repeatedly and
        /// does not return until the file has been exported or a callback fails. m_EFSIOExited
        /// stays reset for that whole time, so Dispose can wait for it.
        /// </summary>
        private void EFSReadFile()
            {
            int iReturn = 0;
            try
                {
                
                // Log data needs to use the Taskid of the parent so the data is chained correctly in the log.
                SPIBaseSource.cSPI.LogTaskId = m_LogId;

                iReturn = SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.EFSReadFile", SPIBase.EnterExitTraceLevels.Normal);
                m_EFSIOExited.Reset();

                // A nonzero result is logged and wrapped, but the catch below swallows it. The
                // reading thread learns of failures only through m_Exception or a wait timeout.
                int APIReturn = WinAPIs.ReadEncryptedFileRaw(this.EFSReadCallback, IntPtr.Zero, this.m_pvEFSContext);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ReadEncryptedFileRaw completed with error code:{0}", APIReturn), true, true);
                if (APIReturn != 0)  // ERROR_SUCCESS
                    {
                    throw new SPIException(SPIBaseSource.cSPI, String.Format(SPIBaseSource.SPI_Msg(5010), APIReturn), APIReturn);
                    }
                }
            catch(Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                }
             finally
                {
                SPIBaseSource.cSPI.SPIExit(iReturn);
                // Check for null in case exceptions were thrown during opening of file.
                if (m_EFSIOExited != null)
                    m_EFSIOExited.Set();
                }
            }

        /// <summary>
        /// This is the callback for ReadEncryptedFileRaw. pbData is owned by EFS and is valid only
        /// until this method returns, so it blocks until Read has consumed the buffer. Any nonzero
        /// return value makes EFS abort the export.
        /// </summary>
        private int EFSReadCallback(IntPtr pbData, IntPtr pvCallbackContext, int DataLength)
            {
            // The callback context is not used.
            int iReturn = 0;
            WinAPIs.APIErrors lRtn = WinAPIs.APIErrors.ERROR_SUCCESS;
            try
                {
                // Log data needs to use the Taskid of the parent so the data is chained correctly in the log.
                SPIBaseSource.cSPI.LogTaskId = m_LogId;
                SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.EFSReadCallback", SPIBase.EnterExitTraceLevels.Normal);
                
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("EFSReadCallback returned {0:n0} bytes.", DataLength), true, true);
                // Save the parameters given by EFS for read stream operations
                m_EFSBuffer = pbData;
                m_EFSBufferLength = DataLength;

                // Tell classic request processing that we are done.
                m_EFSReturned.Set();

                // Check for EOF
                if (DataLength != 0)
                    {
                    // Wait for classic request processing to return
                    TimeSpan TimeOut = TimeSpan.FromSeconds(60.0);
                    if (m_ReturnToEFS.WaitOne(TimeOut) == false)
                        {
                        m_ReturnToEFSTimeout = true;
                        m_Exception = new SPIException(SPIBaseSource.cSPI, String.Format(SPIBaseSource.SPI_Msg(5825), TimeOut.TotalSeconds), 0);
                        // A nonzero return makes EFS stop the export. The stored exception is what
                        // a later Read reports.
                        lRtn = (WinAPIs.APIErrors)ERROR_INTERNET_TIMEOUT;
                        }

                    // Set back to non-signalled state
                    m_ReturnToEFS.Reset();

                    // Dispose releases the callback early to end the export.
                    if (m_Closing)
                        lRtn = (WinAPIs.APIErrors)ERROR_INVALID_FUNCTION;
                    }
                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                lRtn = (WinAPIs.APIErrors)ERROR_INVALID_FUNCTION;
                }
            finally        
                {
                SPIBaseSource.cSPI.SPIExit(iReturn);
                }
            return (int)lRtn;
            }



        /// <summary>
        /// Synchronous write to by-pass EFS buffering.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
            {
            int iReturn = 0;
            try
                {

                iReturn = SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.Write", SPIBase.EnterExitTraceLevels.Normal);

                // Capture the logid from the calling task and then use this id in child tasks
                m_LogId = SPIBaseSource.cSPI.LogTaskId;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Write entered: Offset={0:n0}, count={1:n0}", offset, count), true, true);
                //Set exception variable to null since this is a new write.
                m_Exception = null;

                int BytesToWrite = count;

                int Offset = offset;
                // Get the stated running.
                if (!m_IOStarted)
                    {
                    m_EFSBuffer = IntPtr.Zero;
                    m_EFSBufferLength = 0;
                    m_NextEFSByte = IntPtr.Zero;
                    m_EFSBytesRemaining = 0;
                    SPIBaseSource.cSPI.StartNewTask(EFSWriteFile, TaskCreationOptions.LongRunning);
                    }
                
                // Close was called and we can release EFS waiting for the next buffer.
                if (BytesToWrite == 0)
                    {

                    // The last write never updated the length of the buffer so we need to do that now in case IO did not end yet.
                    if (m_NextEFSByte != IntPtr.Zero || m_IOStarted)
                        {
                        // If no callback has been released yet, only the flag is set, and the code
                        // waits for the first callback below.
                        if (!m_IOStarted)
                            m_IOStarted = true;
                        else
                            {
                            m_EFSBufferLength = checked(m_EFSBufferLength - m_EFSBytesRemaining);
                            m_ReturnToEFS.Set();
                            }
                        TimeSpan TimeOut = TimeSpan.FromSeconds(60.0);
                        if (m_EFSReturned.WaitOne(TimeOut) == false)
                            {
                            // Signal that the wait timed out
                            m_EFSReturnedTimeout = true;
                            string sMsg = String.Format(SPIBaseSource.SPI_Msg(5823), TimeOut.TotalSeconds);
                            // Throw a managed exception
                            throw new SPIException(SPIBaseSource.cSPI, sMsg, 0);
                            }

                        // Set back to non-signalled state
                        m_EFSReturned.Reset();
                        }
                    // Tell EFS that we are done with the IO.
                    m_Closing = true;
                    m_EFSBufferLength = 0;
                    m_ReturnToEFS.Set();
                    return;
                    }

                while (BytesToWrite > 0)
                    {
                    // if nos data, we need to get some from EFS
                    if (m_NextEFSByte == IntPtr.Zero)
                        {
                        // Tell EFS to return and get more data
                        if (!m_IOStarted)
                            m_IOStarted = true;
                        else
                            m_ReturnToEFS.Set();
                        TimeSpan TimeOut = TimeSpan.FromSeconds(60.0);
                        if (m_EFSReturned.WaitOne(TimeOut) == false)
                            {
                            // Signal that the wait timed out
                            m_EFSReturnedTimeout = true;
                            string sMsg = String.Format(SPIBaseSource.SPI_Msg(5824), TimeOut.TotalSeconds);
                            // Throw a managed exception
                            throw new SPIException(SPIBaseSource.cSPI, sMsg, 0);
                            }

                        // Set back to non-signalled state
                        m_EFSReturned.Reset();

                        // Throw any exception detected.
                        if (m_Exception != null)
                            {
                            SPIBaseSource.SPI_AssertErrAttach(m_Exception, "", "");
                            throw m_Exception;
                            }

                        // The length EFS offers is the room available for this chunk. The loop
                        // fills it across as many Write calls as needed before handing it back.
                        m_NextEFSByte = m_EFSBuffer;
                        m_EFSBytesRemaining = m_EFSBufferLength;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("EFS would like {0:n0} bytes be written.", m_EFSBufferLength), true, true);
                        }

                    // Each pass copies the smaller of the caller's remaining bytes and the room
                    // left in the EFS buffer. Any leftover caller bytes go into the next buffer.
                    int BytesToCopy = BytesToWrite;
                    if (BytesToCopy > m_EFSBytesRemaining)
                        BytesToCopy = m_EFSBytesRemaining;

                    Marshal.Copy(buffer, Offset, m_NextEFSByte, BytesToCopy);

                    // Update pointers and counters
                    m_EFSBytesRemaining = checked(m_EFSBytesRemaining - BytesToCopy);
                    m_NextEFSByte = m_NextEFSByte + BytesToCopy;
                    Offset = checked(Offset + BytesToCopy);
                    BytesToWrite = checked(BytesToWrite - BytesToCopy);

                    // Update offset into the file
                    m_CurFilePosition = checked(m_CurFilePosition + BytesToCopy);

                    // if all data has been written, tell EFS about so.
                    if (m_EFSBytesRemaining == 0)
                        {

                        // Cast operands as long to avoid overflow with subtraction of IntPtrs.
                        m_EFSBufferLength = checked((int)(m_NextEFSByte.ToInt64() - m_EFSBuffer.ToInt64()));
                        m_NextEFSByte = IntPtr.Zero;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} bytes of data returned to be written.", m_EFSBufferLength), true, true);
                        }
                    } // end while
                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iReturn);
                }
            }

        /// <summary>
        /// This runs on its own task. WriteEncryptedFileRaw pulls data by calling EFSWriteCallback
        /// until a callback returns length 0 or an error. m_EOF is set only after that call
        /// returns, and Dispose checks m_EOF to decide whether to send the end marker.
        /// </summary>
        private void EFSWriteFile()
            {
            int iReturn = 0;
            try
                {

                // Log data needs to use the Taskid of the parent so the data is chained correctly in the log.
                SPIBaseSource.cSPI.LogTaskId = m_LogId;
                iReturn = SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.EFSWriteFile", SPIBase.EnterExitTraceLevels.Normal);
                m_EFSIOExited.Reset();

                // This call will block while the write is taking place.
                int APIReturn = (int)WinAPIs.WriteEncryptedFileRaw(this.EFSWriteCallback, IntPtr.Zero, this.m_pvEFSContext);
                if (APIReturn != 0)  // ERROR_SUCCESS
                    {
                    throw new SPIException(SPIBaseSource.cSPI, string.Format("WriteEncryptedFileRaw completed with error code:{0}", APIReturn), APIReturn);
                    }

                // A nonzero last length means EFS stopped without the zero-length end callback.
                // This case is only logged.
                if (m_LastWriteDataLength != 0)
                    {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("EFSWrite file is exiting before expected.  Bytes Remaining={0}", m_EFSBytesRemaining), true, true);
                    }
                else if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("EFSWrite has completed.", true, true);
                    }
                m_EOF = true;
                }
            catch (Exception ex)
                {
                m_WriteFailure = ex;
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                }
            finally
                {
                SPIBaseSource.cSPI.SPIExit(iReturn);
                // Check for null in case exceptions were thrown during opening of file
                if (m_EFSIOExited != null)
                    m_EFSIOExited.Set();
                }
            }

        /// <summary>
        /// This is the callback for WriteEncryptedFileRaw. EFS passes a buffer and its capacity,
        /// and Write fills it while this thread is parked. The length returned through DataLength
        /// is how many bytes EFS stores, and 0 ends the import.
        /// </summary>
        public int EFSWriteCallback(IntPtr pbData, IntPtr pvCallbackContext, ref int DataLength)
            {
            // The callback context is not used.
            int iReturn = 0;
            WinAPIs.APIErrors lRtn = WinAPIs.APIErrors.ERROR_SUCCESS;
            try
                {
                // Log data needs to use the Taskid of the parent so the data is chained correctly in the log.
                SPIBaseSource.cSPI.LogTaskId = m_LogId;
                SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.EFSWriteCallback", SPIBase.EnterExitTraceLevels.Normal);
                // Save the parameters given by EFS for write stream operations
                m_EFSBuffer = pbData;
                m_EFSBufferLength = DataLength;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("EFS returned buffer at 0x{0:x}, length={1:n0}", pbData, DataLength), true, true);
                // Tell classic request processing that we are done.
                m_EFSReturned.Set();
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Entering wait", true, true);

                // Wait for classic request processing to return.
                TimeSpan TimeOut = TimeSpan.FromSeconds(60.0);
                if (m_ReturnToEFS.WaitOne(TimeOut) == false)
                    {
                    m_ReturnToEFSTimeout = true;
                    m_Exception = new SPIException(SPIBaseSource.cSPI, String.Format(SPIBaseSource.SPI_Msg(5826), TimeOut.TotalSeconds), 0);
                    // A nonzero return stops the import. The exception is reported by the next
                    // Write that waits for a buffer.
                    lRtn = (WinAPIs.APIErrors)ERROR_INVALID_FUNCTION;
                    // Set back to non-signalled state
                    m_ReturnToEFS.Reset();
                    }
                else
                    {
                    // Set the event back to non-signalled state.
                    m_ReturnToEFS.Reset();
                    // After resuming, in case we are being asked to end a write operation with a zero length buffer,
                    // tell EFS to use a buffer size of zero.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Returning buffer with {0:n0} bytes", m_EFSBufferLength), true, true);

                    // Return the new DataLength to EFS in case the last use returned a zero lengh DataLength.
                    DataLength = m_EFSBufferLength;

                    lRtn = WinAPIs.APIErrors.ERROR_SUCCESS;
                    }

                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                lRtn = (WinAPIs.APIErrors)ERROR_INVALID_FUNCTION;
                }
            finally
                {
                // This is recorded even on failure, so EFSWriteFile can tell whether the import
                // ended with the zero-length marker.
                m_LastWriteDataLength = DataLength;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Exiting with APICode = {0}, DataLength={1:n0}", lRtn, m_LastWriteDataLength), true, true);
                SPIBaseSource.cSPI.SPIExit(iReturn);
                }
            return (int)lRtn;
            }


        // Unsupported abstract Stream function: 
        // Purpose: Not supported for EFS files.
        public override long Seek(long offset, SeekOrigin origin)
            {
            // No random seek in EFS files.
            throw new NotSupportedException("Seeking not supported for EFS files.");
            }
        // Unsupported abstract Stream function: 
        // Purpose: Not supported for EFS files.
        public override void SetLength(long value)
            {
            // Cannot set length of an EFS file.
            throw new NotSupportedException("SetLength not supported for EFS files.");
            }

        // Purpose: Waits for the EFS I/O to finish, closes the EFS file and releases the events.
        protected override void Dispose(bool disposing)
            {
            // Call to close the file if the caller asks us to.
            if (disposing)
                {
                int iReturn = 0;
                try
                    {
                    SPIBaseSource.cSPI.SPIEnter("SPIEFSStream.Dispose", SPIBase.EnterExitTraceLevels.Normal);

                    // Check timeout value to ensure that we wait for the I/O thread to exit before closing the file.
                    TimeSpan IOTimeOut = TimeSpan.FromSeconds(60.0);

                    if (m_pvEFSContext != IntPtr.Zero)
                        {
                        if (this.CanWrite)
                            {
                            // If the writer has not finished, the zero-count Write sends the end
                            // marker, which releases the parked callback.
                            if (m_EOF == false && m_Closing == false && (m_IOStarted == false || m_EFSIOExited.WaitOne(0) == false))
                                {
                                // Write the EOF indication.
                                byte[] b0 = new byte[1];
                                Write(b0, 0, 0);
                                }
                            }
                        else if (m_IOStarted && m_EOF == false)
                            {
                            // A reader that stopped early releases the parked callback.
                            m_Closing = true;
                            m_ReturnToEFS.Set();
                            }
                        }

                    // Block here while waiting for the last write (or read) operation to return.

                    // Check for timeout
                    if (m_EFSIOExited.WaitOne(IOTimeOut) == false)
                        {
                        // Signal that the wait timed out
                        m_EFSIOExitedTimeout = true;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Timeout after {0:n0} seconds waiting for EFS I/O to complete. ", IOTimeOut.TotalSeconds), true, true);
                        }

                    if (m_pvEFSContext != IntPtr.Zero)
                        {
                        // The raw context is closed only once, and is cleared so a second Dispose
                        // skips this step.
                        WinAPIs.CloseEncryptedFileRaw(m_pvEFSContext);
                        m_pvEFSContext = IntPtr.Zero;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("File has been closed.", true, true);
                        }
                    if (m_EFSReturned != null)
                        {

                        // Avoid exception when manual rest event has a waitingThreads count = 1
                        if ((m_EFSReturnedTimeout == true) && (m_EFSReturned.WaitOne(0) == false))
                            {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Cannot dispose unsignaled handle for m_EFSReturned. ", true, true);
                            }
                        else
                            {
                            m_EFSReturned.Dispose();
                            }
                        m_EFSReturned = null;
                        }
                    if (m_ReturnToEFS != null)
                        {

                        // Avoid exception when manual rest event has a waitingThreads count = 1
                        if ((m_ReturnToEFSTimeout == true) && (m_ReturnToEFS.WaitOne(0) == false))
                            {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Cannot dispose unsignaled handle for m_ReturnToEFS. ", true, true);
                            }
                        else
                            {
                            m_ReturnToEFS.Dispose();
                            }
                        m_ReturnToEFS = null;
                        }
                    if (m_EFSIOExited != null)
                        {

                        // Avoid exception when manual rest event has a waitingThreads count = 1
                        if ((m_EFSIOExitedTimeout == true) && (m_EFSIOExited.WaitOne(0) == false))
                            {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Cannot dispose unsignaled handle for m_EFSIOExited. ", true, true);
                            }
                        else
                            {
                            m_EFSIOExited.Dispose();
                            }
                        m_EFSIOExited = null;
                        }
                    m_Exception = null;

                    // A failed import is reported once the file and events have been released.
                    Exception WriteFailure = m_WriteFailure;
                    m_WriteFailure = null;
                    if (WriteFailure != null)
                        throw WriteFailure;

                    }
                catch (Exception ex)
                    {
                    SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                    throw;
                    }
                finally
                    {
                    SPIBaseSource.cSPI.SPIExit(iReturn);
                    }
                }
            base.Dispose(disposing);
            }
        #endregion
        }

    // Class: SPIFileIOStream
    // Purpose: This class is used to read and write data from/to disk.
    public class SPIFileIOStream : Stream
        {
        #region Data_Members
        Microsoft.Win32.SafeHandles.SafeFileHandle m_FileHandle;
        SPIEnums.AccessFlags m_AccessType;
        bool m_IsAsync;
        long m_CurFilePosition;
        const string ModuleName = "SPIFileIOStream";
        #endregion

        #region Public_Properties
        public override bool CanRead
            {
            get
                {
                bool RetBool = false;
                if ((((int)m_AccessType & (int)SPIEnums.AccessFlags.GENERIC_READ) != 0))
                    RetBool = true;
                return RetBool;
                }
            }
        public override bool CanSeek
            {
            get
                {
                return true;
                }
            }
        public override bool CanWrite
            {
            get
                {
                bool RetBool = false;
                if ((((int)m_AccessType & (int)SPIEnums.AccessFlags.GENERIC_WRITE) != 0))
                    RetBool = true;
                return RetBool;
                }
            }
        public override void Flush()
            {
            if (CanWrite)
                if (!WinAPIs.FlushFileBuffers(m_FileHandle))
                    {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Error on Flush. ");
                    }
            }
        public override long Length
            {
            get
                {
                // The length is found by seeking to the end, and the caller's position is then
                // restored. Each read of Length therefore moves the native file pointer twice.
                long PosOrg = m_CurFilePosition;
                long RetLong = Seek(0, SeekOrigin.End);
                // Reset the current file position
                Seek(PosOrg, SeekOrigin.Begin);
                return RetLong;
                }
            }
        // Propery to return Position
        public override long Position
            {
            get
                {
                return m_CurFilePosition;
                }
            set
                {
                Seek(value, SeekOrigin.Begin);
                }
            }
        #endregion
        // Class: SPIFileIOStream
        // Purpose: This constructor creates the an object in preparation for a Read or Write operation.
        public SPIFileIOStream(Microsoft.Win32.SafeHandles.SafeFileHandle Handle, SPIEnums.AccessFlags Access, bool IsAsync) : base() 
            {
            m_AccessType = Access;
            m_FileHandle = Handle;

            m_IsAsync = IsAsync;
            // Reads and writes pass no OVERLAPPED structure, so only synchronous handles are
            // accepted.
            if (m_IsAsync == true) 
                throw new System.ArgumentException("IsAsync=True is not supported.");
            }
        #region Public_Methods

        // Class: SPIFileIOStream
        // Purpose: This function is used to read data from a file.
        // Notes: Wraps ReadFile() API
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public override int Read
            (
            byte[] buffer, 
            int offset, 
            int count
            )         
            {
            int  BytesRead = 0;
            BytesRead = 0;
            // The CLR checks that buffer has sufficient length. In GCHandle.AddrOfPinnedObject() method
            // we add offset so we also need to check against the inputs - including integer overflow.

            if ((checked(offset + count)) > buffer.Length)
                throw new System.ArgumentException("Read: offset and count are outside bounds of the buffer. " +
                      String.Format("buffer.Length={0:n0}, offset={1:n0}, count={2:n0}", buffer.Length, offset, count));


            // The array is pinned so its address stays fixed while ReadFile writes into it. It is
            // always freed in finally.
            GCHandle BufHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
                {

                IntPtr BufPtr = (IntPtr)(checked(BufHandle.AddrOfPinnedObject().ToInt64() + offset));
                if (!WinAPIs.ReadFile(m_FileHandle, BufPtr, count, ref BytesRead, IntPtr.Zero))
                    {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Error on ReadFile. ");
                    }
                m_CurFilePosition = checked(m_CurFilePosition + BytesRead);

                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
                }
            finally
                {
                BufHandle.Free();
                }
            return BytesRead;
            }       

        // Class: SPIFileIOStream
        // Purpose: This function is used to set the file position to the specified value.
        // Notes: Wraps SetFilePointerEx() API
        public override long Seek
            (
            long offset, 
            SeekOrigin origin
            )
            {
            // SetFilePointerEx writes the resulting absolute position straight into
            // m_CurFilePosition.
            if (!WinAPIs.SetFilePointerEx(m_FileHandle, offset, ref m_CurFilePosition, origin))
                {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Error on SetFilePointerEx. ");
                }
            return m_CurFilePosition;

            }
 
        // Class: SPIFileIOStream
        // Purpose: This function is used to set the file length.
        // Notes: Wraps SetEndOfFile() API
        public override void SetLength(long value)
            {
            long lPos = m_CurFilePosition;      // save the file ptr.
            // SetEndOfFile cuts or extends the file at the current pointer, so the pointer must
            // first be moved to the new length.
            Seek(value, SeekOrigin.Begin);          // perform a seek to line the file ptr up with the length.
            if (!WinAPIs.SetEndOfFile(m_FileHandle))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Error on SetLength. ");
            else
                {
                m_CurFilePosition = value;
                // The old position is restored only if it is still within the file. Otherwise the
                // position stays at the new end.
                if (lPos < value)
                    {
                    Seek(lPos, SeekOrigin.Begin);
                    }
                }
            }
       // Class: SPIFileIOStream
        // Purpose: This function is used to write date to a file.
        // Notes: Wraps WriteFile() API
        public override void Write
            (
            byte[] buffer, 
            int offset, 
            int count
            )
            {
                                        // The CLR checks that buffer has sufficient length. In GCHandle.AddrOfPinnedObject() method
            // we add offset so we also need to check against the inputs - including integer overflow.

            if ((checked(offset + count)) > buffer.Length)
                throw new System.ArgumentException("Write: offset and count are outside bounds of the buffer. " +
                      String.Format("buffer.Length={0:n0}, offset={1:n0}, count={2:n0}", buffer.Length, offset, count));

            GCHandle BufHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
                {
                IntPtr BufPtr = (IntPtr)(checked(BufHandle.AddrOfPinnedObject().ToInt64() + offset));
                int CountSave = count;
                int BytesWritten = 0;
                // WriteFile may write fewer bytes than requested, so the loop keeps going from the
                // advanced pointer until every byte is written.
                while (CountSave > 0)
                    {
                    if (!WinAPIs.WriteFile(m_FileHandle, BufPtr, CountSave, ref BytesWritten, IntPtr.Zero))
                        {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Error on WriteFile. ");
                        }

                    m_CurFilePosition = checked(m_CurFilePosition + BytesWritten);
                    CountSave = checked(CountSave - BytesWritten);
                    BufPtr = (IntPtr)(checked(BufPtr.ToInt64() + BytesWritten));
                    }    // endwhile


                }
            catch (Exception ex)
                {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
                }
            finally
                {
                BufHandle.Free();
                }

            }

       // Class: SPIFileIOStream
        // Purpose: Closes the file handle when disposing.
        protected override void Dispose(bool disposing)
            {
            // Call to close the file handle if the caller asks us to.
            if (disposing)
                {
                int iReturn = 0;
                try
                    {
                    SPIBaseSource.cSPI.SPIEnter("SPIFileIOStream.Dispose", SPIBase.EnterExitTraceLevels.Normal);

                    if (m_FileHandle != null)
                        {
                        // The SafeFileHandle is owned by this stream and is closed here. The
                        // caller's handle cannot be used after Dispose.
                        m_FileHandle.Dispose();
                        m_FileHandle = null;
                        }

                    }
                catch (Exception ex)
                    {
                    SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                    throw;
                    }
                finally
                    {
                    SPIBaseSource.cSPI.SPIExit(iReturn);
                    }

                }
            base.Dispose(disposing);
            }
        #endregion

        }
    }
