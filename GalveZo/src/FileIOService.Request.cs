using System.ServiceModel;
using JalmeDor;
using static SPIBaseSource;

namespace GalveZo
{
    public partial class FileIOService
    {
        // This calls from For One Way communication.
        public void FileIORequest(FileTaskRequest Request)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            cSPI.RunAsTask<bool>(() =>
            {
                ProcessFileIORequest(Request, true, Context);
                return true;
            });
        }

        public FileTaskRequestReply FileIORequestWithReply(FileTaskRequest Request)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            // The reply is always null; the request is only queued.
            return cSPI.RunAsTask<FileTaskRequestReply>(() =>
            {
                ProcessFileIORequest(Request, false, Context);
                return null;
            });
        }
    }
}
