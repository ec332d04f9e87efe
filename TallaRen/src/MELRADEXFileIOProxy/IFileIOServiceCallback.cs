#pragma warning disable 1591

namespace TallaRen.MELRADEXFileIOProxy {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface IFileIOServiceCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void FileIOResponse(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponse")]
        System.IAsyncResult BeginFileIOResponse(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        void EndFileIOResponse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseWithReply" +
            "", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseWithReplyResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.FileTaskRequestReply FileIOResponseWithReply(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseWithReply" +
            "", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseWithReplyResponse")]
        System.IAsyncResult BeginFileIOResponseWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndFileIOResponseWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallb" +
            "ack")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void FileIORequestViaCallback(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallb" +
            "ack")]
        System.IAsyncResult BeginFileIORequestViaCallback(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        void EndFileIORequestViaCallback(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallb" +
            "ackWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallbackWithReplyRe" +
            "sponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.FileTaskRequestReply FileIORequestViaCallbackWithReply(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallb" +
            "ackWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestViaCallbackWithReplyRe" +
            "sponse")]
        System.IAsyncResult BeginFileIORequestViaCallbackWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndFileIORequestViaCallbackWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, float>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPICryptoLib.SPICrypto.Symmetric.Provider))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.SeekOrigin))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Threading.ThreadPriority))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SECURITY_INFORMATION))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.FileAttributes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.TokenPrivileges))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SV_101_TYPES))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SID_NAME_USE))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.DriveTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.StreamIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.LogDetailLevels))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.MELRADEXPathInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo.SPIServerInfoFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPISQLServer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlDatabase))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CloudObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventSeverity))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventCategory))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.ProductIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.SPIProgramIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject.SHDID))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXExceptionData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData.ConnectFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.ActionRequests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Req))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Requests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FRN))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFtpProperties))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest.MELRADEX_PathParts_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXVolumeInfoData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer.sectDescFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.DeltaRequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.FileActionsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionResults))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionPathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2.SPI_File_Request_Flags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyStats))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequestReply))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus.SystemFeatures))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyProgressRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus.FileActionFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.BrowseFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus.ConnectionStatuses))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials.CredentialsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential.CredentialFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential.PathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.ObjectTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.Methods))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.MELRADEXSerialized_Flags))]
        void BrowseResponse(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponse")]
        System.IAsyncResult BeginBrowseResponse(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        void EndBrowseResponse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseWithR" +
            "eply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseWithReplyResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, float>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPICryptoLib.SPICrypto.Symmetric.Provider))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.SeekOrigin))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Threading.ThreadPriority))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SECURITY_INFORMATION))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.FileAttributes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.TokenPrivileges))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SV_101_TYPES))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SID_NAME_USE))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.DriveTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.StreamIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.LogDetailLevels))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.MELRADEXPathInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo.SPIServerInfoFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPISQLServer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlDatabase))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CloudObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventSeverity))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventCategory))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.ProductIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.SPIProgramIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject.SHDID))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXExceptionData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData.ConnectFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.ActionRequests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Req))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Requests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FRN))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFtpProperties))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest.MELRADEX_PathParts_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXVolumeInfoData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer.sectDescFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.DeltaRequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.FileActionsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionResults))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionPathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2.SPI_File_Request_Flags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyStats))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequestReply))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus.SystemFeatures))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyProgressRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus.FileActionFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.BrowseFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus.ConnectionStatuses))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials.CredentialsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential.CredentialFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential.PathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.ObjectTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.Methods))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.MELRADEXSerialized_Flags))]
        JalmeDor.FileTaskRequestReply BrowseResponseWithReply(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseWithR" +
            "eply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseWithReplyResponse")]
        System.IAsyncResult BeginBrowseResponseWithReply(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndBrowseResponseWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionSt" +
            "atus")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionSt" +
            "atus")]
        System.IAsyncResult BeginCallbackConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackConnectionStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionSt" +
            "atusWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionStatusWithRepl" +
            "yResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.ConnectionStatus CallbackConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionSt" +
            "atusWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectionStatusWithRepl" +
            "yResponse")]
        System.IAsyncResult BeginCallbackConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.ConnectionStatus EndCallbackConnectionStatusWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBl" +
            "ockTask")]
        void CallbackPingCopyBlockTask(System.Guid TaskId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBl" +
            "ockTask")]
        System.IAsyncResult BeginCallbackPingCopyBlockTask(System.Guid TaskId, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackPingCopyBlockTask(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBl" +
            "ockTaskWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBlockTaskWithR" +
            "eplyResponse")]
        string CallbackPingCopyBlockTaskWithReply(System.Guid TaskId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBl" +
            "ockTaskWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackPingCopyBlockTaskWithR" +
            "eplyResponse")]
        System.IAsyncResult BeginCallbackPingCopyBlockTaskWithReply(System.Guid TaskId, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackPingCopyBlockTaskWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializ" +
            "ed")]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializ" +
            "ed")]
        System.IAsyncResult BeginCallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializ" +
            "edWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializedWithReplyRespo" +
            "nse")]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializ" +
            "edWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackMELRADEXSerializedWithReplyRespo" +
            "nse")]
        System.IAsyncResult BeginCallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectToSer" +
            "vice", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectToServiceResponse")]
        JalmeDor.FileIOConnectData CallbackConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectToSer" +
            "vice", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackConnectToServiceResponse")]
        System.IAsyncResult BeginCallbackConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileIOConnectData EndCallbackConnectToService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetCopyProgre" +
            "ss", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetCopyProgressResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.FileActionStatus[] CallbackGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetCopyProgre" +
            "ss", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetCopyProgressResponse")]
        System.IAsyncResult BeginCallbackGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileActionStatus[] EndCallbackGetCopyProgress(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackBrowse", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackBrowseResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, float>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPICryptoLib.SPICrypto.Symmetric.Provider))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.SeekOrigin))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Threading.ThreadPriority))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SECURITY_INFORMATION))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.FileAttributes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.TokenPrivileges))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SV_101_TYPES))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.SID_NAME_USE))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.DriveTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.WinAPIs.StreamIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SPIStdEnumLib.SPIEnums.LogDetailLevels))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.MELRADEXPathInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VelvaTec.ServerInfo.SPIServerInfoFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPISQLServer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SqlFileItem))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlDatabase))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSqlBackupFile[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CloudObject))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventSeverity))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.EventCategory))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.ProductIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(LandaRia.SPIBase.SPIProgramIds))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ShellObject.SHDID))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXExceptionData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileIOConnectData.ConnectFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.ActionRequests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Req))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileUtility.SPI_File_Utility_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Requests))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFindDataMember))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FRN))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFindData.SPIFindData_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFtpProperties))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXPathRequest.MELRADEX_PathParts_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXVolumeInfoData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer.sectDescFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.DeltaRequest.DeltaRequestFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.FileActionsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionResults))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ActionPath.ActionPathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.SPIFileRequest2.SPI_File_Request_Flags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyStats))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileBuffer[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequest.RequestFlags2))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileTaskRequestReply))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.RequestTrace.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.IOServiceStatus.SystemFeatures))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.CopyProgressRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.FileActionStatus.FileActionFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.RequestTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.BrowseRequest.BrowseFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.ConnectionStatus.ConnectionStatuses))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredentials.CredentialsFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXCredential.CredentialFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.PathCredential.PathFlags))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.ObjectTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.Methods))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(JalmeDor.MELRADEXSerialized.MELRADEXSerialized_Flags))]
        JalmeDor.FileTaskRequestReply CallbackBrowse(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackBrowse", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackBrowseResponse")]
        System.IAsyncResult BeginCallbackBrowse(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndCallbackBrowse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackExecuteRequ" +
            "est", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackExecuteRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackExecuteRequ" +
            "est", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackExecuteRequestResponse")]
        System.IAsyncResult BeginCallbackExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndCallbackExecuteRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetService" +
            "Status", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetServiceStatusResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.IOServiceStatus CallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetService" +
            "Status", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackGetServiceStatusResponse")]
        System.IAsyncResult BeginCallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.IOServiceStatus EndCallbackGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackSetCredenti" +
            "als", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackSetCredentialsResponse")]
        JalmeDor.MELRADEXExceptionData CallbackSetCredentials(JalmeDor.MELRADEXCredentials Credentials);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/CallbackSetCredenti" +
            "als", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/CallbackSetCredentialsResponse")]
        System.IAsyncResult BeginCallbackSetCredentials(JalmeDor.MELRADEXCredentials Credentials, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndCallbackSetCredentials(System.IAsyncResult result);
    }
}

#pragma warning restore 1591
