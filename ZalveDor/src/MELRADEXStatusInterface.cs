/*
 * Defines the duplex WCF contract pair for the status service. Publishers register through Publish
 * and subscribers through Subscribe, and commands, trace messages and configuration are sent in
 * through ISPIStatus. ISPIStatusCallback, named as its CallbackContract, is the path back out:
 * object changes, status packages, command requests and completions, and license updates are
 * pushed to connected clients, many of them in both a one-way form and a WithReply form returning
 * a string. No SessionMode is set, so the contract takes WCF's default.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using ProtoBuf.ServiceModel;      // notes: https://code.google.com/p/protobuf-net/wiki/Services

using JalmeDor;

namespace ZalveDor
{
    [ServiceContract(Namespace = "http://BravaDor.com/SPIStatus", CallbackContract = typeof(ISPIStatusCallback))]
    public interface ISPIStatus
    {
        // If subscribing, waits for status change notifications via callback
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData Publish(JalmeDor.PublisherInfo PublisherInfo);

        /// <summary>
        /// Like Publish, returns MELRADEXExceptionData, so the caller gets the outcome in the reply
        /// instead of as a fault.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData Subscribe(JalmeDor.SubscribeRequest Request);

        // Request to publish a command
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData SendCommand(CommandRequest CommandRequest);

        /// <summary>
        /// Carries the response in the same CommandRequest type that SendCommand uses.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData SendCommandCompletion(CommandRequest CommandResponse);

        // Request to add a trace message
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData TraceRequest(RequestTrace Request);

        /// <summary>
        /// Same parameters as CallbackGetServiceStatus, returning the same StatusServiceStatus, so
        /// the status query can run in either direction.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        StatusServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine,
          string ClientVersionString, int ClientFlags);

        /// <summary>
        /// Configuration travels as a plain string with the default serializer, since this
        /// operation and GetConfiguration have no ProtoBehavior.
        /// </summary>
        [OperationContract]
        MELRADEXExceptionData SendConfiguration(string Config);

        [OperationContract]
        string GetConfiguration(int Options);

        // Note: note dependent on ProtoBuf serialization
        [OperationContract]
        void RestartService(string AuthKey);

        /// <summary>
        /// Same parameters as MergeConfigCallback on the callback contract, so either side can be
        /// asked to merge.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId,
          int Options);

        /// <summary>
        /// The WithReply form below returns a MELRADEXSerialized, unlike the journal contract's
        /// SendMELRADEXSerializedWithReply, which returns exception data.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
    }

    /// <summary>
    /// Has no ServiceContract attribute of its own; WCF reaches it through the CallbackContract
    /// setting on ISPIStatus.
    /// </summary>
    public interface ISPIStatusCallback
    {
        // Miscellaneous
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackObjectChanged(ObjectChange ObjectChange, Guid ComServiceId);

        /// <summary>
        /// ComServiceId goes with every object change, status package and command callback, but not
        /// with the publisher request callbacks.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        string CallbackObjectChangedWithReply(ObjectChange ObjectChange, Guid ComServiceId);

        // Publishers request to update all status
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo);

        /// <summary>
        /// Waiting form of CallbackStatusPublisherRequest; the service is held until the publisher
        /// returns the string.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        string CallbackStatusPublisherRequestWithReply(PublisherRequest StatusNeedChangeInfo);

        // Pass back to subscribes all packages - often status packages
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackStatusPackages(StatusPackage[] StatusPackages, Guid ComServiceId);

        /// <summary>
        /// StatusPackages is an array, so one call can deliver several packages to a subscriber.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        string CallbackStatusPackagesWithReply(StatusPackage[] StatusPackages, Guid ComServiceId);

        // Pass back command
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackCommand(CommandRequest CommandRequest, Guid ComServiceId);

        [OperationContract]
        [ProtoBehavior]
        string CallbackCommandWithReply(CommandRequest CommandRequest, Guid ComServiceId);

        /// <summary>
        /// Completion counterpart of CallbackCommand, fed from SendCommandCompletion on the service
        /// side.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackCommandCompleted(CommandRequest CommandRequest, Guid ComServiceId);

        [OperationContract]
        [ProtoBehavior]
        string CallbackCommandCompletedWithReply(CommandRequest CommandRequest, Guid ComServiceId);

        // Licenses and Service Status
        [OperationContract(IsOneWay = false)]
        [ProtoBehavior]
        LicenseUpdate CallbackLicenseUpdate(LicenseUpdate ServiceLicenses);

        /// <summary>
        /// The only callback without a Callback prefix; it mirrors ISPIStatus.MergeConfig and is
        /// two-way, so the service waits for the exception data.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData MergeConfigCallback(string ConnectionDB, string JobDisplayId,
          int Options);

        /// <summary>
        /// No ProtoBehavior, so the default serializer handles MELRADEXSerialized here and in the
        /// WithReply form below.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        // Request to add a trace message
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData CallbackTraceRequest(RequestTrace Request);

        /// <summary>
        /// Mirror of ISPIStatus.GetServiceStatus, returning the same StatusServiceStatus from the
        /// client side.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        StatusServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine,
          string ClientVersionString, int ClientFlags);

        // Note: https://code.google.com/p/protobuf-net/wiki/Services - "and note that currently cannot mix and match which serialization is used - it is all or nothing."
        [OperationContract]
        void CallbackRestartService(string AuthKey);
    }
}
