namespace TallaRen.MELRADEXFileIOProxy {
    using System;
    using ProtoBuf;
    using ProtoBuf.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://BravaDor.com/FileIOService", ConfigurationName="FileIOService.IFileIOService", CallbackContract=typeof(IFileIOServiceCallback))]
    internal interface IFileIOService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/ConnectToService", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/ConnectToServiceResponse" +
            "")]
        JalmeDor.FileIOConnectData ConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/ConnectToService", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/ConnectToServiceResponse" +
            "")]
        System.IAsyncResult BeginConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileIOConnectData EndConnectToService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/DisconnectFromService", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/DisconnectFromServiceResponse" +
            "")]
        void DisconnectFromService(System.Guid JobId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/DisconnectFromService", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/DisconnectFromServiceResponse" +
            "")]
        System.IAsyncResult BeginDisconnectFromService(System.Guid JobId, System.AsyncCallback callback, object asyncState);
        
        void EndDisconnectFromService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaService")]
        [ProtoBehavior()]
        void FileIOResponseViaService(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaService")]
        System.IAsyncResult BeginFileIOResponseViaService(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        void EndFileIOResponseViaService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaServiceWit" +
            "hReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaServiceWit" +
            "hReplyResponse")]
        [ProtoBehavior()]
        JalmeDor.FileTaskRequestReply FileIOResponseViaServiceWithReply(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaServiceWit" +
            "hReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIOResponseViaServiceWit" +
            "hReplyResponse")]
        System.IAsyncResult BeginFileIOResponseViaServiceWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndFileIOResponseViaServiceWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequest")]
        [ProtoBehavior()]
        void FileIORequest(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequest")]
        System.IAsyncResult BeginFileIORequest(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        void EndFileIORequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestWithReplyR" +
            "esponse")]
        [ProtoBehavior()]
        JalmeDor.FileTaskRequestReply FileIORequestWithReply(JalmeDor.FileTaskRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/FileIORequestWithReplyR" +
            "esponse")]
        System.IAsyncResult BeginFileIORequestWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndFileIORequestWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/ExecuteRequest", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/ExecuteRequestResponse" +
            "")]
        [ProtoBehavior()]
        JalmeDor.MELRADEXExceptionData ExecuteRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/ExecuteRequest", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/ExecuteRequestResponse" +
            "")]
        System.IAsyncResult BeginExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndExecuteRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/GetServiceStatus", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/GetServiceStatusResp" +
            "onse")]
        [ProtoBehavior()]
        JalmeDor.IOServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/GetServiceStatus", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/GetServiceStatusResp" +
            "onse")]
        System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.IOServiceStatus EndGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/GetCopyProgress", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/GetCopyProgressRespo" +
            "nse")]
        [ProtoBehavior()]
        JalmeDor.FileActionStatus[] GetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/GetCopyProgress", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/GetCopyProgressRespo" +
            "nse")]
        System.IAsyncResult BeginGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileActionStatus[] EndGetCopyProgress(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/Browse")]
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
        void Browse(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/Browse")]
        System.IAsyncResult BeginBrowse(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        void EndBrowse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseWithReplyRe" +
            "sponse")]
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
        JalmeDor.FileTaskRequestReply BrowseWithReply(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseWithReplyRe" +
            "sponse")]
        System.IAsyncResult BeginBrowseWithReply(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndBrowseWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatus")]
        [ProtoBehavior()]
        void SendConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatus")]
        System.IAsyncResult BeginSendConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState);
        
        void EndSendConnectionStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatusWithRe" +
            "ply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatusWithRe" +
            "plyResponse")]
        [ProtoBehavior()]
        JalmeDor.ConnectionStatus SendConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatusWithRe" +
            "ply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SendConnectionStatusWithRe" +
            "plyResponse")]
        System.IAsyncResult BeginSendConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.ConnectionStatus EndSendConnectionStatusWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/PingCopyBlockTask", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/PingCopyBlockTaskRespo" +
            "nse")]
        void PingCopyBlockTask(System.Guid TaskId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/PingCopyBlockTask", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/PingCopyBlockTaskRespo" +
            "nse")]
        System.IAsyncResult BeginPingCopyBlockTask(System.Guid TaskId, System.AsyncCallback callback, object asyncState);
        
        void EndPingCopyBlockTask(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/SetCredentials", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SetCredentialsResponse" +
            "")]
        JalmeDor.MELRADEXExceptionData SetCredentials(JalmeDor.MELRADEXCredentials Credentials);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SetCredentials", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SetCredentialsResponse" +
            "")]
        System.IAsyncResult BeginSetCredentials(JalmeDor.MELRADEXCredentials Credentials, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSetCredentials(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/TestOutboundConnection", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/TestOutboundConnectionR" +
            "esponse")]
        [ProtoBehavior()]
        JalmeDor.MELRADEXExceptionData TestOutboundConnection(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/TestOutboundConnection", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/TestOutboundConnectionR" +
            "esponse")]
        System.IAsyncResult BeginTestOutboundConnection(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndTestOutboundConnection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerialized")]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerialized")]
        System.IAsyncResult BeginSendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndSendMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerializedWithReplyRes" +
            "ponse")]
        JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/SendMELRADEXSerializedWithReplyRes" +
            "ponse")]
        System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXSerialized EndSendMELRADEXSerializedWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseDirect", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseDirectRe" +
            "sponse")]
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
        JalmeDor.FileTaskRequestReply BrowseResponseDirect(JalmeDor.BrowseRequest BrowseRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseDirect", ReplyAction="http://BravaDor.com/FileIOService/IFileIOService/BrowseResponseDirectRe" +
            "sponse")]
        System.IAsyncResult BeginBrowseResponseDirect(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.FileTaskRequestReply EndBrowseResponseDirect(System.IAsyncResult result);
    }
}
