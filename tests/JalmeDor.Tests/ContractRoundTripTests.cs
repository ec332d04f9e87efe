using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using JalmeDor;
using Xunit;

namespace JalmeDor.Tests
{
    public class ContractRoundTripTests
    {
        static T ThroughDataContractSerializer<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        static T ThroughProtobuf<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, value);
                stream.Position = 0;
                return ProtoBuf.Serializer.Deserialize<T>(stream);
            }
        }

        [Fact]
        public void HubRequestSurvivesProtobufWithItsDateKindCleared()
        {
            var request = new MFTHubRequest
            {
                RequestId = Guid.NewGuid(),
                RequestType = MFTHubRequest.RequestTypes.NewVolumeId,
                ServerId = 7,
                CommandText = "rescan",
                DateFilter = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Utc),
                GuidList = new List<Guid> { Guid.NewGuid() },
                SystemLoadStats = new SystemLoadStats { CPULoad = 0.5f, NumBusyJobs = 3 },
            };

            MFTHubRequest copy = ThroughProtobuf(request);

            Assert.Equal(request.RequestId, copy.RequestId);
            Assert.Equal(MFTHubRequest.RequestTypes.NewVolumeId, copy.RequestType);
            Assert.Equal(7, copy.ServerId);
            Assert.Equal("rescan", copy.CommandText);
            Assert.Equal(request.GuidList, copy.GuidList);
            Assert.Equal(3, copy.SystemLoadStats.NumBusyJobs);
            Assert.Equal(request.DateFilter.Ticks, copy.DateFilter.Ticks);
            Assert.Equal(DateTimeKind.Unspecified, copy.DateFilter.Kind);
        }

        [Fact]
        public void SubscribeRequestKeepsCombinedDetailFlagsThroughDataContractSerializer()
        {
            var request = new SubscribeRequest
            {
                RequestId = Guid.NewGuid(),
                RequesterUserId = "ops",
                DetailsNeeded = SubscribeRequest.StatusDetailFlags.ObjChanges
                                | SubscribeRequest.StatusDetailFlags.JobStatus
                                | SubscribeRequest.StatusDetailFlags.SendChangesOnly,
            };

            SubscribeRequest copy = ThroughDataContractSerializer(request);

            Assert.Equal(request.RequestId, copy.RequestId);
            Assert.Equal("ops", copy.RequestorUserId);
            Assert.Equal(request.DetailsNeeded, copy.DetailsNeeded);
        }

        [Fact]
        public void FileTaskRequestFlagsAndOpenFlagsSurviveBothSerializers()
        {
            var openFlags = MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_ReadWrite_Open
                            | MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
            var request = new FileTaskRequest
            {
                Flags = FileTaskRequest.RequestFlags.ForArchiveThin | FileTaskRequest.RequestFlags.TransmitTaskIdHeader,
                Flags2 = FileTaskRequest.RequestFlags2.Forwarded | FileTaskRequest.RequestFlags2.IsAbort,
                ActionPaths = new[] { new ActionPath { OpenFlags = openFlags } },
            };

            foreach (FileTaskRequest copy in new[] { ThroughDataContractSerializer(request), ThroughProtobuf(request) })
            {
                Assert.Equal(request.Flags, copy.Flags);
                Assert.Equal(request.Flags2, copy.Flags2);
                Assert.Equal(openFlags, copy.ActionPaths[0].OpenFlags);
            }
        }
    }
}
