/*
 * Counts the encoded size of WCF messages by wrapping another binding's message encoder. The
 * element sits in a binding and adds itself to the binding parameters so the transport finds it.
 * It builds a CountingEncoderFactory whose CountingEncoder hands every encode and decode to the
 * inner encoder, then passes the byte count and message to CountRead or CountWrite. Those forward
 * to two static handlers, shared by every instance, which BindStatistics fills once per process by
 * loading the throttle type through reflection. When that type cannot be loaded, the handlers stay
 * null and messages pass through uncounted.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
using BufferManager = System.ServiceModel.Channels.BufferManager;

namespace SPIComConfigLib
{
    /// <summary>
    /// Message encoding element that wraps a binding's encoder and hands the encoded size of each
    /// message read or written to the transfer statistics and throttle (JalviLia's
    /// MELRADEXThrottle). The throttle assembly refers to this class, so it is bound at run time.
    /// </summary>
    public class CountingEncoderBindingElement : MessageEncodingBindingElement
    {
        /// <summary>Kind of service whose messages are counted.</summary>
        public enum ServiceTypes { Unknown = 0, FileIOService = 1, JournalService = 2, StatusService = 3, JobService = 4, HubService = 5 }

        /// <summary>
        /// These signatures must match the throttle's SaveReadStatistics and SaveWriteStatistics
        /// methods exactly, or Delegate.CreateDelegate in BindStatistics throws and counting stays
        /// off.
        /// </summary>
        public delegate void ReadStatisticsHandler(int EncodedBytesRead, Message Message, ref StringBuilder TraceMsg, ref SPIEnums.LogDetailLevels LogDetailLevel, ref ServiceTypes ServiceType);
        public delegate void WriteStatisticsHandler(int EncodedBytesWritten, Message Message, int UnencodedLength, ref StringBuilder TraceMsg, ref SPIEnums.LogDetailLevels LogDetailLevel, ref ServiceTypes ServiceType, int MaxMessageSize);

        /// <summary>Receives the size of each message read; bound to the throttle when it is loaded.</summary>
        public static ReadStatisticsHandler ReadStatistics;
        /// <summary>Receives the size of each message written; bound to the throttle when it is loaded.</summary>
        public static WriteStatisticsHandler WriteStatistics;
        /// <summary>
        /// Guards s_Bound so that concurrent constructors run the reflective binding only once;
        /// s_Bound is set before the attempt, so a missing or failing throttle is not tried again
        /// in this process.
        /// </summary>
        private static readonly object s_BindLock = new object();
        private static bool s_Bound;

        /// <summary>
        /// Kept so the copy constructor can pass the same logging object on to clones.
        /// </summary>
        private readonly SPIBase m_cSPI;
        /// <summary>
        /// The wrapped encoding element; encoding and the MessageVersion and GetProperty members
        /// are delegated to it.
        /// </summary>
        private MessageEncodingBindingElement m_Inner;
        public string Authority { get; }
        public string ServiceName { get; }
        public int MaxBuffPoolSize { get; }
        /// <summary>
        /// Derived once from ServiceName in the constructor and handed to the statistics handlers
        /// on every count.
        /// </summary>
        public ServiceTypes ServiceType { get; }
        public EndpointAddress Endpoint { get; set; }

        /// <summary>
        /// Whether a binding of this type may carry the counting encoder: Mono's net.tcp/pipe framing
        /// knows only its own encoders, so there only UDP is counted.
        /// </summary>
        public static bool CanWrap(MFTEnums.BindingTypes BindingType)
        {
            // Type.GetType returns null for Mono.Runtime when not running on Mono, so off Mono
            // every binding type may be wrapped; on Mono only UDP may.
            return BindingType == MFTEnums.BindingTypes.UDP || Type.GetType("Mono.Runtime") == null;
        }

        public CountingEncoderBindingElement(SPIBase clsSPI, MessageEncodingBindingElement InnerElement, string Authority, string ServiceName, int MaxBuffPoolSize)
        {
            m_cSPI = clsSPI;
            m_Inner = InnerElement;
            this.Authority = Authority ?? "";
            this.ServiceName = ServiceName ?? "";
            this.MaxBuffPoolSize = MaxBuffPoolSize;
            string Name = this.ServiceName.ToUpperInvariant();
            // Names are compared upper-case and tested in order, so the first match wins: a
            // service named "FileIOStatus" contains FILEIO and becomes FileIOService, not
            // StatusService; a name with none of the keys gives Unknown.
            ServiceType = Name.Contains("FILEIO") ? ServiceTypes.FileIOService : Name.Contains("JRNL") ? ServiceTypes.JournalService
                : Name.Contains("STATUS") ? ServiceTypes.StatusService : Name.Contains("HUB") ? ServiceTypes.HubService : ServiceTypes.Unknown;
            // Every instance calls this, but only the first call in the process does the work.
            BindStatistics(clsSPI);
        }

        /// <summary>Creates the throttle and binds its statistics methods, once per process, when JalviLia is present.</summary>
        private static void BindStatistics(SPIBase clsSPI)
        {
            lock (s_BindLock)
            {
                if (s_Bound) return;
                s_Bound = true;
                try
                {
                    // The type is looked up by assembly-qualified name with throwOnError false, so
                    // an absent assembly returns null and leaves both handlers null without an
                    // exception.
                    Type ThrottleType = Type.GetType("JalviLia.MELRADEXThrottle, JalviLia", false);
                    if (ThrottleType == null) return;
                    // The order is kept: the static CreateThrottleClass runs first, then the
                    // instance is read from cMELRADEXThrottle, and both delegates below are bound
                    // to that instance.
                    ThrottleType.GetMethod("CreateThrottleClass", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { clsSPI });
                    object Throttle = ThrottleType.GetProperty("cMELRADEXThrottle", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                    BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                    // InitForClient is optional: when the throttle type has no such method, the
                    // null-conditional skips the call.
                    ThrottleType.GetMethod("InitForClient", Inst)?.Invoke(Throttle, null);
                    // Handlers already set by other code are kept; only empty slots are bound to
                    // the throttle.
                    if (ReadStatistics == null)
                        ReadStatistics = (ReadStatisticsHandler)Delegate.CreateDelegate(typeof(ReadStatisticsHandler), Throttle, ThrottleType.GetMethod("SaveReadStatistics", Inst));
                    if (WriteStatistics == null)
                        WriteStatistics = (WriteStatisticsHandler)Delegate.CreateDelegate(typeof(WriteStatisticsHandler), Throttle, ThrottleType.GetMethod("SaveWriteStatistics", Inst));
                }
                catch (Exception Ex)
                {
                    // Any reflection failure, such as a missing member or a signature mismatch, is
                    // logged when logging is active and otherwise ignored, leaving counting off.
                    if (clsSPI != null && clsSPI.cSPILog.LogIsActive) clsSPI.cSPILog.InsertMsg("Transfer statistics are not available: " + Ex.Message, true, true);
                }
            }
        }

        /// <summary>
        /// The inner element is cloned too, so setting MessageVersion on the copy does not change
        /// the original's inner element; Endpoint, set after construction, is copied by hand.
        /// </summary>
        private CountingEncoderBindingElement(CountingEncoderBindingElement Other)
            : this(Other.m_cSPI, (MessageEncodingBindingElement)Other.m_Inner.Clone(), Other.Authority, Other.ServiceName, Other.MaxBuffPoolSize)
        {
            Endpoint = Other.Endpoint;
        }

        public override MessageVersion MessageVersion { get => m_Inner.MessageVersion; set => m_Inner.MessageVersion = value; }
        public override BindingElement Clone() => new CountingEncoderBindingElement(this);
        public override MessageEncoderFactory CreateMessageEncoderFactory() => new CountingEncoderFactory(this, m_Inner.CreateMessageEncoderFactory());
        /// <summary>
        /// The inner encoding element answers first; if it returns null, the query goes on down the
        /// binding stack.
        /// </summary>
        public override T GetProperty<T>(BindingContext context) => m_Inner.GetProperty<T>(context) ?? context.GetInnerProperty<T>();

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // Adding the element to BindingParameters is how WCF transports find the message
            // encoder to use; without it the transport would use its own default encoder and
            // nothing would be counted. The same step comes first in each of the four build and
            // can-build methods.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelFactory<TChannel>();
        }
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        internal void CountRead(int Bytes, Message Message)
        {
            // The static handler is read into a local once, so a change to ReadStatistics on
            // another thread between the null test and the call cannot lead to a null call.
            var Handler = ReadStatistics;
            if (Handler == null || Message == null) return;
            // TraceMsg, Level and Type are passed by reference, but whatever the handler writes
            // back is dropped.
            StringBuilder TraceMsg = null;
            SPIEnums.LogDetailLevels Level = default(SPIEnums.LogDetailLevels);
            ServiceTypes Type = ServiceType;
            Handler(Bytes, Message, ref TraceMsg, ref Level, ref Type);
        }

        internal void CountWrite(int Bytes, Message Message, int MaxMessageSize)
        {
            var Handler = WriteStatistics;
            if (Handler == null || Message == null) return;
            StringBuilder TraceMsg = null;
            SPIEnums.LogDetailLevels Level = default(SPIEnums.LogDetailLevels);
            ServiceTypes Type = ServiceType;
            // The encoded byte count is passed as both the encoded and the unencoded length.
            Handler(Bytes, Message, Bytes, ref TraceMsg, ref Level, ref Type, MaxMessageSize);
        }

        private class CountingEncoderFactory : MessageEncoderFactory
        {
            private readonly MessageEncoder m_Encoder;
            /// <summary>
            /// One CountingEncoder is made per factory and returned for every Encoder request.
            /// </summary>
            public CountingEncoderFactory(CountingEncoderBindingElement Element, MessageEncoderFactory Inner) { m_Encoder = new CountingEncoder(Element, Inner.Encoder); }
            public override MessageEncoder Encoder => m_Encoder;
            public override MessageVersion MessageVersion => m_Encoder.MessageVersion;
        }

        private class CountingEncoder : MessageEncoder
        {
            private readonly CountingEncoderBindingElement m_Element;
            private readonly MessageEncoder m_Inner;
            public CountingEncoder(CountingEncoderBindingElement Element, MessageEncoder Inner) { m_Element = Element; m_Inner = Inner; }
            public override string ContentType => m_Inner.ContentType;
            public override string MediaType => m_Inner.MediaType;
            public override MessageVersion MessageVersion => m_Inner.MessageVersion;
            public override bool IsContentTypeSupported(string contentType) => m_Inner.IsContentTypeSupported(contentType);
            public override T GetProperty<T>() => m_Inner.GetProperty<T>();

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                Message Msg = m_Inner.ReadMessage(buffer, bufferManager, contentType);
                // Buffered reads report the encoded segment length: a 4096-byte segment counts
                // 4096 bytes, whatever the size of the decoded message.
                m_Element.CountRead(buffer.Count, Msg);
                return Msg;
            }
            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                Message Msg = m_Inner.ReadMessage(stream, maxSizeOfHeaders, contentType);
                // Streamed reads report zero bytes, since no length is taken from the stream here;
                // the handler still receives the message.
                m_Element.CountRead(0, Msg);
                return Msg;
            }
            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                // Counted before encoding: the encoder consumes the message.
                MessageBuffer Copy = message.CreateBufferedCopy(maxMessageSize);
                // The inner encoder gets one message made from the buffered copy and the counter
                // gets a second, since a Message can be read only once; the count is the length of
                // the returned segment.
                ArraySegment<byte> Result = m_Inner.WriteMessage(Copy.CreateMessage(), maxMessageSize, bufferManager, messageOffset);
                m_Element.CountWrite(Result.Count, Copy.CreateMessage(), maxMessageSize);
                return Result;
            }
            public override void WriteMessage(Message message, Stream stream)
            {
                // Streamed writes go straight to the inner encoder and are not counted.
                m_Inner.WriteMessage(message, stream);
            }
        }
    }
}
