/*
 * Tests per-job counting and throttling of messages written and read by the encoder from
 * CountingEncoderBindingElement, with the job taken from a JobId header. The encoder and buffer
 * pool are shared statics, and each test uses a new job id so that counts do not mix.
 */
using System;
using System.Diagnostics;
using System.ServiceModel.Channels;
using JalviLia;
using SPIComConfigLib;
using Xunit;

public class ThrottleTests
{
    private static readonly MessageEncoder Encoder = new CountingEncoderBindingElement(
        new LandaRia.SPIBase("JalviLiaTests", LandaRia.SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false),
        new TextMessageEncodingBindingElement(), "host:9000", "FileIOService", 65536).CreateMessageEncoderFactory().Encoder;
    private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, 65536);

    private static ArraySegment<byte> Write(Guid JobId, int BodyLength)
    {
        Message Msg = Message.CreateMessage(Encoder.MessageVersion, "urn:test", new string('x', BodyLength));
        Msg.Headers.Add(MessageHeader.CreateHeader("JobId", "MELRADEX", JobId));
        return Encoder.WriteMessage(Msg, 65536, Buffers, 0);
    }

    [Fact]
    public void EncodedMessagesCountForTheirJobWithTcpOverhead()
    {
        Guid JobId = Guid.NewGuid();
        ArraySegment<byte> Written = Write(JobId, 3000);
        Encoder.ReadMessage(Written, Buffers, Encoder.ContentType);

        // Each 1,460-byte TCP segment adds 114 bytes.
        long Expected = Written.Count + ((Written.Count - 1) / 1460 + 1) * 114;
        // For a message of 3,200 bytes, say, (3199 / 1460 + 1) is 3 segments, so 3,200 + 342 =
        // 3,542 bytes are expected on both sides.
        var Stats = MELRADEXThrottle.cMELRADEXThrottle.StatisticsForJob(JobId);
        Assert.Equal(1, Stats.WriteCount);
        Assert.Equal(Expected, Stats.WriteEncodedBytes);
        Assert.Equal(1, Stats.ReadCount);
        Assert.Equal(Expected, Stats.ReadEncodedBytes);

        // After ReleaseJob the job is unknown again, and its statistics read as zero.
        MELRADEXThrottle.cMELRADEXThrottle.ReleaseJob(JobId);
        Assert.Equal(0, MELRADEXThrottle.cMELRADEXThrottle.StatisticsForJob(JobId).WriteCount);
    }

    [Fact]
    public void JobLimitDelaysTheNextWrite()
    {
        Guid JobId = Guid.NewGuid();
        // 2 bytes/ms: a write of about 600 wire bytes holds the next one back about 300 ms.
        MELRADEXThrottle.cMELRADEXThrottle.SaveJobInfo(JobId, "J1", 2.0, 1.0);
        Write(JobId, 100);
        var Watch = Stopwatch.StartNew();
        Write(JobId, 100);
        // Only half of the expected delay is asserted, which leaves room for timer and scheduling
        // slack.
        Assert.True(Watch.ElapsedMilliseconds >= 150, $"Elapsed {Watch.ElapsedMilliseconds} ms");
    }
}
