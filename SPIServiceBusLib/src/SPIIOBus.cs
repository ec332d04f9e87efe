/*
 * Forwards file I/O calls from a client in the same process to the service object stored in
 * ptrFileIOService. Each forwarding method goes through Service, which throws
 * InvalidOperationException while nothing is registered, so those calls fail until the service
 * sets the field. ptrFileIORequestViaCallback and ptrFileIOResponse are only held here; nothing in
 * this class invokes them.
 */
using System;
using JalmeDor;
using ZalveDor;

namespace MELRADEXServiceBusLib
{
    /// <summary>
    /// In-process path to the file I/O service. The service is registered in ptrFileIOService; an
    /// in-process client registers the two callbacks the service answers it through.
    /// </summary>
    public static class SPIIOBus
    {
        public delegate void FileIORequestViaCallbackDelegate(FileTaskRequest Request);
        public delegate void FileIOResponseDelegate(FileTaskRequest Request);

        public static IFileIOService ptrFileIOService;
        public static FileIORequestViaCallbackDelegate ptrFileIORequestViaCallback;
        public static FileIOResponseDelegate ptrFileIOResponse;

        private static IFileIOService Service
        {
            get
            {
                // Checked on every call rather than cached, so registering or clearing
                // ptrFileIOService takes effect at once.
                if (ptrFileIOService == null)
                    throw new InvalidOperationException("The file I/O service is not running in this process.");
                return ptrFileIOService;
            }
        }

        public static FileIOConnectData ConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, FileIOConnectData ClientData)
        {
            return Service.ConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData);
        }

        public static FileActionStatus[] GetCopyProgress(CopyProgressRequest CopyProgressRequest)
        {
            return Service.GetCopyProgress(CopyProgressRequest);
        }

        public static MELRADEXExceptionData ExecuteRequest(RequestTrace Request)
        {
            return Service.ExecuteRequest(Request);
        }

        public static IOServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine)
        {
            return Service.GetServiceStatus(JobId, ProgramType, RequestorMachine);
        }

        public static MELRADEXExceptionData SetCredentials(MELRADEXCredentials Credentials)
        {
            return Service.SetCredentials(Credentials);
        }

        public static void PingCopyBlockTask(Guid TaskId)
        {
            Service.PingCopyBlockTask(TaskId);
        }

        /// <summary>
        /// Results and exceptions of the registered service pass through unchanged.
        /// </summary>
        public static void FileIORequest(FileTaskRequest Request)
        {
            Service.FileIORequest(Request);
        }

        public static void FileIOResponseViaService(FileTaskRequest Request)
        {
            Service.FileIOResponseViaService(Request);
        }
    }
}
