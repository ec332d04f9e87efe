#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;


namespace GRPCContracts {

  /// <summary>Holder for reflection information generated from MELRADEXCommunicatorgRPC.proto</summary>
  public static class MELRADEXCommunicatorgRPCReflection {

    #region Descriptor
    /// <summary>File descriptor for MELRADEXCommunicatorgRPC.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the one instance built by the static constructor, so every caller sees the same
      // descriptor object. The getter never rebuilds or replaces it, and it is never null when
      // read here, because the static constructor has already finished or thrown by the time this
      // line runs.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only at the end of the static constructor and read only through Descriptor, so no
    /// reader can observe it unset. If construction fails, the class becomes unusable instead of
    /// exposing a null value.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, before the first use of any static member. The runtime
    /// serializes this step across threads, so the descriptor is built lazily without explicit
    /// locking. Any exception thrown here, whether from malformed base64 or from a descriptor that
    /// does not match the type list below, is wrapped in TypeInitializationException and raised
    /// again on every later use of the class.
    /// </summary>
    static MELRADEXCommunicatorgRPCReflection() {
      // The chunks are joined into one base64 string and decoded into the bytes of a serialized
      // FileDescriptorProto. The split points between chunks carry no meaning and could move
      // freely, but the joined text must stay valid base64, or FromBase64String throws
      // FormatException. These bytes define the message schema, so any change to them must be
      // matched by the property name lists passed below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChlTUElDb21tdW5pY2F0b3JnUlBDLnByb3RvEg1HUlBDQ29udHJhY3RzGh9n",
            "b29nbGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3RvIsUBCg1TdGF0dXNSZXF1",
            "ZXN0Ei8KC1JlcXVlc3RUeXBlGAEgASgOMhouR1JQQ0NvbnRyYWN0cy5SZXF1",
            "ZXN0VHlwZRITCgtKb2JJZFN0cmluZxgCIAEoCRIfChdSZXF1ZXN0ZXJQcm9n",
            "cmFtVHlwZUludBgDIAEoBRIYChBSZXF1ZXN0ZXJNYWNoaW5lGAQgASgJEhsK",
            "E0NsaWVudFZlcnNpb25TdHJpbmcYBSABKAkSFgoOQ2xpZW50RmxhZ3NJbnQY",
            "BiABKAUimAUKCkh1YlJlcXVlc3QSFwoPUmVxdWVzdElkU3RyaW5nGAEgASgJ",
            "EhYKDlJlcXVlc3RUeXBlSW50GAIgASgREhgKEFJvb3RQYXRoSWRTdHJpbmcY",
            "AyABKAkSFwoPUnVsZVNldElkU3RyaW5nGAQgASgJEhAKCFNlcnZlcklkGAUg",
            "ASgREhAKCFZvbHVtZUlkGAYgASgREg4KBkZpbGVJZBgHIAEoEhISCgpJbnN0",
            "YW5jZUlkGAggASgSEi8KC0RhdGVGaWx0ZXJHGBQgASgLMhouZ29vZ2xlLnBy",
            "b3RvYnVmLlRpbWVzdGFtcBIRCglHdWlkTGlzdEcYFiADKAkSEwoLQ29tbWFu",
            "ZFRleHQYFyABKAkSEgoKU291cmNlUGF0aBgYIAEoCRIXCg9EZXN0aW5hdGlv",
            "blBhdGgYGSABKAkSGgoSUmVzdG9yZVBlcm1pc3Npb25zGB4gASgIEhkKEVBy",
            "b2Nlc3NTdWJmb2xkZXJzGB8gASgIEhUKDVByZXNlcnZlTG9ja3MYICABKAgS",
            "FQoNR3JvdXBJZFN0cmluZxghIAEoCRIfChdSZXF1ZXN0ZXJQcm9ncmFtVHlw",
            "ZUludBgoIAEoBRIXCg9SZXF1ZXN0ZXJVc2VySWQYKSABKAkSGAoQUmVxdWVz",
            "dGVyTWFjaGluZRgqIAEoCRIXCg9SZXF1ZXN0ZXJHcm91cHMYKyABKAkSIgoa",
            "UmVxdWVzdGVyQ29ubmVjdG9ySWRTdHJpbmcYLCABKAkSGwoTQ2xpZW50VmVy",
            "c2lvblN0cmluZxgtIAEoCRIaChJSZXF1ZXN0ZXJDdWx0dXJlSWQYLiABKAkS",
            "FAoMREJHdWlkU3RyaW5nGC8gASgJEhMKC1Jvb3RHcm91cElkGDYgASgFIs8C",
            "CgtIdWJSZXNwb25zZRIXCg9SZXF1ZXN0SWRTdHJpbmcYASABKAkSEgoKUmVw",
            "bHlIdWJJZBgCIAEoBRIWCg5SZXF1ZXN0VHlwZUludBgDIAEoBRIQCghGbGFn",
            "c0ludBgEIAEoBRIYChBIdWJWZXJzaW9uU3RyaW5nGAUgASgJEhEKCVJhbmdl",
            "TmV4dBgGIAEoAxIPCgdNZXNzYWdlGAggASgJEhEKCUlzV2FybmluZxgJIAEo",
            "CBIiChpSZXF1ZXN0ZXJDb25uZWN0b3JJZFN0cmluZxgKIAEoCRIYChBSZXBs",
            "eUd1aWQxU3RyaW5nGBUgASgJEhgKEFJlcGx5R3VpZDJTdHJpbmcYFiABKAkS",
            "FwoPR3VpZExpc3RTdHJpbmdzGBcgAygJEhAKCExvbmdMaXN0GBggAygDEhUK",
            "DU1hc3Rlckh1Yk5hbWUYGSABKAki0QIKDVNlcnZpY2VTdGF0dXMSHAoUU2Vy",
            "dmljZVZlcnNpb25TdHJpbmcYASABKAkSFgoOU2VydmljZVZlcnNpb24YAiAB",
            "KBESFgoOU2VydmljZVJlbGVhc2UYAyABKBESMgoOQ3VycmVudFVUQ1RpbWUY",
            "BCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEi4KCkRCRGF0ZVpl",
            "cm8YBSABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhkKEVRpbWVa",
            "b25lVXRjT2Zmc2V0GAYgASgREjQKEFNlcnZpY2VTdGFydFRpbWUYByABKAsy",
            "Gi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhUKDVN0YXR1c01lc3NhZ2UY",
            "CCABKAkSDQoFRmxhZ3MYCSABKBESFwoPSm9iUmVxdWVzdERlbGF5GAogASgR",
            "Ir0BCg1FeGNlcHRpb25EYXRhEhEKCUVyck51bWJlchgBIAEoERIPCgdNZXNz",
            "YWdlGAIgASgJEhIKClN0YWNrVHJhY2UYAyABKAkSGAoQRXZlbnRTZXZlcml0",
            "eUludBgEIAEoERIYChBFdmVudENhdGVnb3J5SW50GAUgASgREhoKEklubmVy",
            "RXhjZXB0aW9uVGV4dBgGIAEoCRIRCglBcHBWYWx1ZTEYByABKBESEQoJQXBw",
            "VmFsdWUyGAggASgRIosBCghEQlVwZGF0ZRIWCg5DaGFuZ2VJZFN0cmluZxgB",
            "IAEoCRIVCg1DaGFuZ2VUeXBlSW50GAIgASgFEhUKDUtleUdVSURTdHJpbmcY",
            "AyABKAkSFgoOS2V5R1VJRDJTdHJpbmcYBCABKAkSDwoHS2V5TG9uZxgFIAEo",
            "AxIQCghGbGFnc0ludBgGIAEoBSKlAgoJREJVcGRhdGVzEhcKD1JlcXVlc3RJ",
            "ZFN0cmluZxgBIAEoCRIQCghGbGFnc0ludBgCIAEoBRItCgxEQlVwZGF0ZUxp",
            "c3QYAyADKAsyFy5HUlBDQ29udHJhY3RzLkRCVXBkYXRlEh8KF1JlcXVlc3Rl",
            "clByb2dyYW1UeXBlSW50GAQgASgFEhcKD1JlcXVlc3RlclVzZXJJZBgFIAEo",
            "CRIYChBSZXF1ZXN0ZXJNYWNoaW5lGAYgASgJEhcKD1JlcXVlc3Rlckdyb3Vw",
            "cxgHIAEoCRIiChpSZXF1ZXN0ZXJDb25uZWN0b3JJZFN0cmluZxgIIAEoCRIX",
            "Cg9OdW1TeXN0ZW1BbGVydHMYDSABKAUSFAoMREJHdWlkU3RyaW5nGA4gASgJ",
            "IsQCCgxUcmFjZVJlcXVlc3QSEwoLSm9iSWRTdHJpbmcYASABKAkSFAoMSm9i",
            "S2V5U3RyaW5nGAIgASgJEhoKEkNvbVNlcnZpY2VJZFN0cmluZxgDIAEoCRIU",
            "CgxKb2JEaXNwbGF5SWQYBCABKAkSFgoOUmVxdWVzdFR5cGVJbnQYBSABKAUS",
            "GQoRTG9nRGV0YWlsTGV2ZWxJbnQYBiABKAUSEwoLVHJhY2VGb2xkZXIYByAB",
            "KAkSFwoPUmVxdWVzdGVyVXNlcklkGAggASgJEhgKEFJlcXVlc3Rlck1hY2hp",
            "bmUYCSABKAkSFwoPUmVxdWVzdGVyR3JvdXBzGAogASgJEhcKD1JlcXVlc3RJ",
            "ZFN0cmluZxgLIAEoCRISCgpUcmFjZVRpdGxlGAwgASgJEhYKDlRyYWNlVGFy",
            "Z2V0SW50GA0gASgFIqUGChFGaWxlU3RhdHVzUmVxdWVzdBIXCg9SZXF1ZXN0",
            "SWRTdHJpbmcYASABKAkSGAoQUm9vdFBhdGhJZFN0cmluZxgCIAEoCRIXCg9S",
            "dWxlU2V0SWRTdHJpbmcYAyABKAkSEAoIVm9sdW1lSWQYBCABKAUSFgoOUGFy",
            "ZW50Rm9sZGVySWQYBSABKAMSEgoKSW5zdGFuY2VJZBgGIAEoAxIVCg1TdWJm",
            "b2xkZXJQYXRoGAcgASgJEhAKCEZsYWdzSW50GAggASgFEh8KF1JlcXVlc3Rl",
            "clByb2dyYW1UeXBlSW50GAkgASgFEhwKFFJlcXVlc3RlckpvYklkU3RyaW5n",
            "GAogASgJEhcKD1JlcXVlc3RlclVzZXJJZBgLIAEoCRIYChBSZXF1ZXN0ZXJN",
            "YWNoaW5lGAwgASgJEhcKD1JlcXVlc3Rlckdyb3VwcxgNIAEoCRIiChpSZXF1",
            "ZXN0ZXJDb25uZWN0b3JJZFN0cmluZxgOIAEoCRIaChJSZXF1ZXN0ZXJDdWx0",
            "dXJlSWQYDyABKAkSFgoOQ29tbWFuZFR5cGVJbnQYHiABKAUSEwoLQ29tbWFu",
            "ZFRleHQYHyABKAkSLAoITG93RGF0ZUcYICABKAsyGi5nb29nbGUucHJvdG9i",
            "dWYuVGltZXN0YW1wEi0KCUhpZ2hEYXRlRxghIAEoCzIaLmdvb2dsZS5wcm90",
            "b2J1Zi5UaW1lc3RhbXASEgoKUmFuZ2VTdGFydBgiIAEoBRIXCg9SYW5nZU51",
            "bVJlY29yZHMYIyABKAUSEAoIU2VydmVySWQYKCABKAUSDgoGRmlsZUlkGCkg",
            "ASgDEhgKEEV2ZW50U2V2ZXJpdHlJbnQYKiABKAUSEQoJQWx0ZXJlZEJ5GCsg",
            "ASgJEjQKDVNvcnRGaWVsZExpc3QYLCADKAsyHS5HUlBDQ29udHJhY3RzLlNv",
            "cnRGaWVsZEVudHJ5EhUKDUdyb3VwSWRTdHJpbmcYLSABKAkSDgoGRXhlY0lk",
            "GC4gASgDEhoKElRvdGFsSXRlbXNSZXBvcnRlZBgvIAEoBRITCgtSb290R3Jv",
            "dXBJZBgwIAEoBSJTCg5Tb3J0RmllbGRFbnRyeRIYChBTb3J0RmllbGRUeXBl",
            "SW50GAEgASgFEhQKDElzRGVzY2VuZGluZxgCIAEoCBIRCglMYXN0VmFsdWUY",
            "AyABKAkqUAoLUmVxdWVzdFR5cGUSGQoVUkVRVUVTVFRZUEVfVU5ERUZJTkVE",
            "EAASJgoiUkVRVUVTVFRZUEVfUVVFUllfSFVCU0VSVklDRVNUQVRVUxABMuoD",
            "Cg1TUElBZ2VudF9nUlBDEk4KEEdldFNlcnZpY2VTdGF0dXMSHC5HUlBDQ29u",
            "dHJhY3RzLlN0YXR1c1JlcXVlc3QaHC5HUlBDQ29udHJhY3RzLlNlcnZpY2VT",
            "dGF0dXMSSAoNTUZUSHViUmVxdWVzdBIZLkdSUENDb250cmFjdHMuSHViUmVx",
            "dWVzdBocLkdSUENDb250cmFjdHMuRXhjZXB0aW9uRGF0YRJRChVNRlRIdWJS",
            "ZXF1ZXN0Q2FsbGJhY2sSGi5HUlBDQ29udHJhY3RzLkh1YlJlc3BvbnNlGhwu",
            "R1JQQ0NvbnRyYWN0cy5FeGNlcHRpb25EYXRhEkYKDE1GVFVJVXBkYXRlcxIY",
            "LkdSUENDb250cmFjdHMuREJVcGRhdGVzGhwuR1JQQ0NvbnRyYWN0cy5FeGNl",
            "cHRpb25EYXRhEkwKD01GVFRyYWNlUmVxdWVzdBIbLkdSUENDb250cmFjdHMu",
            "VHJhY2VSZXF1ZXN0GhwuR1JQQ0NvbnRyYWN0cy5FeGNlcHRpb25EYXRhElYK",
            "FE1GVEZpbGVTdGF0dXNSZXF1ZXN0EiAuR1JQQ0NvbnRyYWN0cy5GaWxlU3Rh",
            "dHVzUmVxdWVzdBocLkdSUENDb250cmFjdHMuRXhjZXB0aW9uRGF0YWIGcHJv",
            "dG8z"));
      // FromGeneratedCode parses the bytes and resolves type references against the dependency
      // array, which holds only the Timestamp descriptor. It then binds the CLR info in order: one
      // top-level enum, RequestType, followed by ten message types, each with its parser and
      // property names. The nulls mean no file-level extensions and, for every message, no oneofs,
      // nested enums, extensions or nested messages. Message infos and their name arrays are
      // matched to the descriptor's declarations by position. For example, StatusRequest's six
      // names pair with its six fields in declaration order, so an extra, missing or reordered
      // entry can misbind a field or make this call throw.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::GRPCContracts.RequestType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.StatusRequest), global::GRPCContracts.StatusRequest.Parser, new[]{ "RequestType", "JobIdString", "RequesterProgramTypeInt", "RequesterMachine", "ClientVersionString", "ClientFlagsInt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.HubRequest), global::GRPCContracts.HubRequest.Parser, new[]{ "RequestIdString", "RequestTypeInt", "RootPathIdString", "RuleSetIdString", "ServerId", "VolumeId", "FileId", "InstanceId", "DateFilterG", "GuidListG", "CommandText", "SourcePath", "DestinationPath", "RestorePermissions", "ProcessSubfolders", "PreserveLocks", "GroupIdString", "RequesterProgramTypeInt", "RequesterUserId", "RequesterMachine", "RequesterGroups", "RequesterConnectorIdString", "ClientVersionString", "RequesterCultureId", "DBGuidString", "RootGroupId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.HubResponse), global::GRPCContracts.HubResponse.Parser, new[]{ "RequestIdString", "ReplyHubId", "RequestTypeInt", "FlagsInt", "HubVersionString", "RangeNext", "Message", "IsWarning", "RequesterConnectorIdString", "ReplyGuid1String", "ReplyGuid2String", "GuidListStrings", "LongList", "MasterHubName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.ServiceStatus), global::GRPCContracts.ServiceStatus.Parser, new[]{ "ServiceVersionString", "ServiceVersion", "ServiceRelease", "CurrentUTCTime", "DBDateZero", "TimeZoneUtcOffset", "ServiceStartTime", "StatusMessage", "Flags", "JobRequestDelay" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.ExceptionData), global::GRPCContracts.ExceptionData.Parser, new[]{ "ErrNumber", "Message", "StackTrace", "EventSeverityInt", "EventCategoryInt", "InnerExceptionText", "AppValue1", "AppValue2" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.DBUpdate), global::GRPCContracts.DBUpdate.Parser, new[]{ "ChangeIdString", "ChangeTypeInt", "KeyGUIDString", "KeyGUID2String", "KeyLong", "FlagsInt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.DBUpdates), global::GRPCContracts.DBUpdates.Parser, new[]{ "RequestIdString", "FlagsInt", "DBUpdateList", "RequesterProgramTypeInt", "RequesterUserId", "RequesterMachine", "RequesterGroups", "RequesterConnectorIdString", "NumSystemAlerts", "DBGuidString" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.TraceRequest), global::GRPCContracts.TraceRequest.Parser, new[]{ "JobIdString", "JobKeyString", "ComServiceIdString", "JobDisplayId", "RequestTypeInt", "LogDetailLevelInt", "TraceFolder", "RequesterUserId", "RequesterMachine", "RequesterGroups", "RequestIdString", "TraceTitle", "TraceTargetInt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.FileStatusRequest), global::GRPCContracts.FileStatusRequest.Parser, new[]{ "RequestIdString", "RootPathIdString", "RuleSetIdString", "VolumeId", "ParentFolderId", "InstanceId", "SubfolderPath", "FlagsInt", "RequesterProgramTypeInt", "RequesterJobIdString", "RequesterUserId", "RequesterMachine", "RequesterGroups", "RequesterConnectorIdString", "RequesterCultureId", "CommandTypeInt", "CommandText", "LowDateG", "HighDateG", "RangeStart", "RangeNumRecords", "ServerId", "FileId", "EventSeverityInt", "AlteredBy", "SortFieldList", "GroupIdString", "ExecId", "TotalItemsReported", "RootGroupId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::GRPCContracts.SortFieldEntry), global::GRPCContracts.SortFieldEntry.Parser, new[]{ "SortFieldTypeInt", "IsDescending", "LastValue" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
