/*
 * Converts the program's request and reply objects to and from the protobuf wire messages by
 * extending the partial message classes. Messages bound for the wire are built by static Create
 * methods: each copies every field of an MFT object and turns Guids into text, enums into ints,
 * DateTimes into Timestamps and null strings into "". Replies that come back are turned into MFT
 * objects by instance methods on DBUpdate, ServiceStatus and ExceptionData. Those methods cast the
 * ints back to enums and read Timestamps back as DateTimes.
 */
using System;
using System.Linq;
using Google.Protobuf.WellKnownTypes;
using JalmeDor;
using LandaRia;

namespace GRPCContracts
{
    /// <summary>
    /// Builds the wire message from an MFTHubRequest. Guids travel as their ToString text and the
    /// date filter as a Timestamp of the same clock reading.
    /// </summary>
    public sealed partial class HubRequest
    {
        /// <summary>
        /// Every string goes through ?? "" because Google.Protobuf string setters throw
        /// ArgumentNullException on null. A null RequesterUserId therefore arrives as an empty
        /// string, and the receiver can't tell it from a real empty value.
        /// </summary>
        public static HubRequest CreateHubRequest(MFTHubRequest Request)
        {
            // Timestamp.FromDateTime throws unless the Kind is Utc. SpecifyKind only relabels and
            // doesn't shift the clock, so a Local DateFilter of 10:00 is sent as 10:00Z.
            HubRequest result = new HubRequest()
            {
                RequestIdString = Request.RequestId.ToString(),
                RequestTypeInt = (int)Request.RequestType,
                RootPathIdString = Request.RootPathId.ToString(),
                RuleSetIdString = Request.RuleSetId.ToString(),
                ServerId = Request.ServerId,
                VolumeId = Request.VolumeId,
                FileId = Request.FileId,
                InstanceId = Request.InstanceId,
                DateFilterG = Timestamp.FromDateTime(DateTime.SpecifyKind(Request.DateFilter, DateTimeKind.Utc)),
                CommandText = Request.CommandText ?? "",
                SourcePath = Request.SourcePath ?? "",
                DestinationPath = Request.DestinationPath ?? "",
                RestorePermissions = Request.RestorePermissions,
                ProcessSubfolders = Request.ProcessSubfolders,
                PreserveLocks = Request.PreserveLocks,
                GroupIdString = Request.GroupId.ToString(),
                RequesterProgramTypeInt = (int)Request.RequesterProgramType,
                RequesterUserId = Request.RequesterUserId ?? "",
                RequesterMachine = Request.RequesterMachine ?? "",
                RequesterGroups = Request.RequesterGroups ?? "",
                RequesterConnectorIdString = Request.RequesterConnectorId.ToString(),
                ClientVersionString = Request.ClientVersionString ?? "",
                RequesterCultureId = Request.RequesterCultureId ?? "",
                DBGuidString = Request.DBGuid.ToString(),
                RootGroupId = Request.RootGroupId
            };
            // A null GuidList leaves the repeated field empty. Otherwise each Guid is added as its
            // text, in list order.
            if (Request.GuidList != null)
                result.GuidListG.Add(Request.GuidList.Select(g => g.ToString()));
            return result;
        }
    }

    /// <summary>
    /// Builds the wire message from an MFTFileStatusRequest, its sort fields in order.
    /// </summary>
    public sealed partial class FileStatusRequest
    {
        /// <summary>
        /// Follows the same conversion rules as CreateHubRequest. LowDate and HighDate are each
        /// relabelled as Utc before becoming Timestamps, so both keep their clock readings
        /// unchanged.
        /// </summary>
        public static FileStatusRequest CreateFileStatusRequest(MFTFileStatusRequest Request)
        {
            FileStatusRequest result = new FileStatusRequest()
            {
                RequestIdString = Request.RequestId.ToString(),
                RootPathIdString = Request.RootPathId.ToString(),
                RuleSetIdString = Request.RuleSetId.ToString(),
                VolumeId = Request.VolumeId,
                ParentFolderId = Request.ParentFolderId,
                InstanceId = Request.InstanceId,
                SubfolderPath = Request.SubfolderPath ?? "",
                FlagsInt = (int)Request.Flags,
                RequesterProgramTypeInt = (int)Request.RequesterProgramType,
                RequesterJobIdString = Request.RequesterJobId.ToString(),
                RequesterUserId = Request.RequesterUserId ?? "",
                RequesterMachine = Request.RequesterMachine ?? "",
                RequesterGroups = Request.RequesterGroups ?? "",
                RequesterConnectorIdString = Request.RequesterConnectorId.ToString(),
                RequesterCultureId = Request.RequesterCultureId ?? "",
                CommandTypeInt = (int)Request.CommandType,
                CommandText = Request.CommandText ?? "",
                LowDateG = Timestamp.FromDateTime(DateTime.SpecifyKind(Request.LowDate, DateTimeKind.Utc)),
                HighDateG = Timestamp.FromDateTime(DateTime.SpecifyKind(Request.HighDate, DateTimeKind.Utc)),
                RangeStart = Request.RangeStart,
                RangeNumRecords = Request.RangeNumRecords,
                ServerId = Request.ServerId,
                FileId = Request.FileId,
                EventSeverityInt = (int)Request.EventSeverity,
                AlteredBy = Request.AlteredBy ?? "",
                GroupIdString = Request.GroupId.ToString(),
                ExecId = Request.ExecId,
                TotalItemsReported = Request.TotalItemsReported,
                RootGroupId = Request.RootGroupId
            };
            // A null SortFieldList sends no sort entries. The order of the entries is kept because
            // it sets the sort priority.
            if (Request.SortFieldList != null)
            {
                foreach (JalmeDor.SortFieldEntry Entry in Request.SortFieldList)
                {
                    // The unqualified SortFieldEntry here is the wire type in GRPCContracts. The
                    // source entry is the qualified JalmeDor.SortFieldEntry, and a null LastValue
                    // is sent as "".
                    result.SortFieldList.Add(new SortFieldEntry()
                    {
                        SortFieldTypeInt = (int)Entry.SortFieldType,
                        IsDescending = Entry.IsDescending,
                        LastValue = Entry.LastValue ?? ""
                    });
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Builds the wire message from an MFTTraceRequest.
    /// </summary>
    public sealed partial class TraceRequest
    {
        /// <summary>
        /// Builds a flat copy with no dates or lists. Guids become text, enums become ints, and
        /// null strings become "".
        /// </summary>
        public static TraceRequest CreateTraceRequest(MFTTraceRequest Request)
        {
            return new TraceRequest()
            {
                JobIdString = Request.JobId.ToString(),
                JobKeyString = Request.JobKey.ToString(),
                ComServiceIdString = Request.ComServiceId.ToString(),
                JobDisplayId = Request.JobDisplayId ?? "",
                RequestTypeInt = (int)Request.RequestType,
                LogDetailLevelInt = (int)Request.LogDetailLevel,
                TraceFolder = Request.TraceFolder ?? "",
                RequesterUserId = Request.RequesterUserId ?? "",
                RequesterMachine = Request.RequesterMachine ?? "",
                RequesterGroups = Request.RequesterGroups ?? "",
                RequestIdString = Request.RequestId.ToString(),
                TraceTitle = Request.TraceTitle ?? "",
                TraceTargetInt = (int)Request.TraceTarget
            };
        }
    }

    /// <summary>
    /// One database change notice and its conversion both ways.
    /// </summary>
    public sealed partial class DBUpdate
    {
        /// <summary>
        /// This is the outgoing half of the pair; CreateMFTDBUpdate below reads the same six fields
        /// back.
        /// </summary>
        public static DBUpdate CreateDBUpdate(MFTDBUpdate Update)
        {
            return new DBUpdate()
            {
                ChangeIdString = Update.ChangeId.ToString(),
                ChangeTypeInt = (int)Update.ChangeType,
                KeyGUIDString = Update.KeyGUID.ToString(),
                KeyGUID2String = Update.KeyGUID2.ToString(),
                KeyLong = Update.KeyLong,
                FlagsInt = (int)Update.Flags
            };
        }

        /// <summary>
        /// Each Guid text is parsed back with SPIBase.CreateGuidFromString. The int-to-enum casts
        /// don't check their values, so an undefined ChangeTypeInt passes through as an unnamed
        /// enum value.
        /// </summary>
        public MFTDBUpdate CreateMFTDBUpdate()
        {
            return new MFTDBUpdate()
            {
                ChangeId = SPIBase.CreateGuidFromString(ChangeIdString),
                ChangeType = (MFTDBUpdate.MFTDBUpdate_Types)ChangeTypeInt,
                KeyGUID = SPIBase.CreateGuidFromString(KeyGUIDString),
                KeyGUID2 = SPIBase.CreateGuidFromString(KeyGUID2String),
                KeyLong = KeyLong,
                Flags = (MFTDBUpdate.MFTDBUpdate_Flags)FlagsInt
            };
        }
    }

    /// <summary>
    /// The status query's reply as the communicator returns it. A time the reply leaves unset
    /// stays at DBDateZero.
    /// </summary>
    public sealed partial class ServiceStatus
    {
        /// <summary>
        /// The scalar fields are copied directly, and Flags is cast to the status flag enum without
        /// a range check.
        /// </summary>
        public MFTServiceStatus CreateMFTServiceStatus()
        {
            MFTServiceStatus result = new MFTServiceStatus()
            {
                ServiceVersionString = ServiceVersionString,
                ServiceVersion = ServiceVersion,
                ServiceRelease = ServiceRelease,
                TimeZoneUtcOffset = TimeZoneUtcOffset,
                StatusMessage = StatusMessage,
                Flags = (MFTServiceStatus.Status_Flags)Flags,
                JobRequestDelay = JobRequestDelay
            };
            // Timestamp fields are null when the reply leaves them unset, so each one is checked
            // before ToDateTime. ToDateTime returns a DateTime of kind Utc.
            if (CurrentUTCTime != null) result.CurrentUTCTime = CurrentUTCTime.ToDateTime();
            if (DBDateZero != null) result.DBDateZero = DBDateZero.ToDateTime();
            if (ServiceStartTime != null) result.ServiceStartTime = ServiceStartTime.ToDateTime();
            return result;
        }
    }

    /// <summary>
    /// The reply of every request but the status query. Severity None means the request succeeded.
    /// </summary>
    public sealed partial class ExceptionData
    {
        /// <summary>
        /// Wraps the wire int as the severity enum in both directions, so reading it and setting it
        /// both go through EventSeverityInt.
        /// </summary>
        public SPIBase.EventSeverity EventSeverity { get { return (SPIBase.EventSeverity)EventSeverityInt; } set { EventSeverityInt = (int)value; } }

        /// <summary>
        /// AppValue1 and AppValue2 are narrowed to short, which truncates in an unchecked context;
        /// for example, 70000 becomes 4464.
        /// </summary>
        public SPIException CreateMELRADEXException(SPIBase cSPI)
        {
            SPIException result = new SPIException(cSPI, EventSeverity, (SPIBase.EventCategory)EventCategoryInt, Message, ErrNumber, StackTrace)
            {
                AppValue1 = (short)AppValue1,
                AppValue2 = (short)AppValue2
            };
            // Protobuf strings default to "" rather than null, so Length is always readable, and
            // an empty text adds no message.
            if (InnerExceptionText.Length > 0)
                result.AddMessage(InnerExceptionText);
            return result;
        }
    }
}
