using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

using SPIStdEnumLib;

namespace JalviLia
{
/// <summary>
/// Message encoding element that wraps a binding's own encoder and hands the encoded size of each
/// message read or written to MELRADEXThrottle, which keeps the statistics and paces the writes.
/// </summary>
public class CountingEncoderBindingElement : MessageEncodingBindingElement
{
    /// <summary> The kind of service the endpoint talks to; it picks the log task id of a job. </summary>
    public enum ServiceTypes
    {
        Other = 0,
        JobService,
        JournalService,
    }

    private MessageEncodingBindingElement m_InnerElement;

    public string Authority { get; private set; }
    public string ServiceName { get; private set; }
    public int MaxMessageSize { get; private set; }
    public ServiceTypes ServiceType { get; set; }
    public EndpointAddress Endpoint { get; set; }

    /// <summary>
    /// Authority is host:port of the endpoint. A journal service name gives the JournalService type.
    /// </summary>
    public CountingEncoderBindingElement(LandaRia.SPIBase clsSPI, MessageEncodingBindingElement InnerElement, string Authority, string ServiceName, int MaxMessageSize)
    {
        MELRADEXThrottle.CreateThrottleClass(clsSPI);
        MELRADEXThrottle.cMELRADEXThrottle.InitForClient();
        m_InnerElement = InnerElement;
        this.Authority = Authority;
        this.ServiceName = ServiceName ?? "";
        this.MaxMessageSize = MaxMessageSize;
        ServiceType = this.ServiceName.IndexOf("Jrnl", StringComparison.OrdinalIgnoreCase) >= 0 ? ServiceTypes.JournalService : ServiceTypes.Other;
    }

    private CountingEncoderBindingElement(CountingEncoderBindingElement Other)
    {
        m_InnerElement = (MessageEncodingBindingElement)Other.m_InnerElement.Clone();
        Authority = Other.Authority;
        ServiceName = Other.ServiceName;
        MaxMessageSize = Other.MaxMessageSize;
        ServiceType = Other.ServiceType;
        Endpoint = Other.Endpoint;
    }

    public override MessageVersion MessageVersion
    {
        get { return m_InnerElement.MessageVersion; }
        set { m_InnerElement.MessageVersion = value; }
    }

    public override BindingElement Clone()
    {
        return new CountingEncoderBindingElement(this);
    }

    public override MessageEncoderFactory CreateMessageEncoderFactory()
    {
        return new CountingEncoderFactory(this, m_InnerElement.CreateMessageEncoderFactory());
    }

    public override T GetProperty<T>(BindingContext context)
    {
        return m_InnerElement.GetProperty<T>(context) ?? context.GetInnerProperty<T>();
    }

    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
    {
        context.BindingParameters.Add(this);
        return context.BuildInnerChannelFactory<TChannel>();
    }

    public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
    {
        return context.CanBuildInnerChannelFactory<TChannel>();
    }

    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
    {
        context.BindingParameters.Add(this);
        return context.BuildInnerChannelListener<TChannel>();
    }

    public override bool CanBuildChannelListener<TChannel>(BindingContext context)
    {
        return context.CanBuildInnerChannelListener<TChannel>();
    }

    /// <summary> Hands out counting encoders over the inner factory's encoders. </summary>
    private class CountingEncoderFactory : MessageEncoderFactory
    {
        private CountingEncoderBindingElement m_Element;
        private MessageEncoderFactory m_InnerFactory;
        private MessageEncoder m_Encoder;

        public CountingEncoderFactory(CountingEncoderBindingElement Element, MessageEncoderFactory InnerFactory)
        {
            m_Element = Element;
            m_InnerFactory = InnerFactory;
            m_Encoder = new CountingEncoder(Element, InnerFactory.Encoder);
        }

        public override MessageEncoder Encoder { get { return m_Encoder; } }

        public override MessageVersion MessageVersion { get { return m_InnerFactory.MessageVersion; } }

        public override MessageEncoder CreateSessionEncoder()
        {
            return new CountingEncoder(m_Element, m_InnerFactory.CreateSessionEncoder());
        }
    }

    /// <summary>
    /// Encodes through the inner encoder. Buffered reads and writes are counted; streamed ones pass
    /// through uncounted, as their size is not known here.
    /// </summary>
    private class CountingEncoder : MessageEncoder
    {
        private CountingEncoderBindingElement m_Element;
        private MessageEncoder m_Inner;

        public CountingEncoder(CountingEncoderBindingElement Element, MessageEncoder Inner)
        {
            m_Element = Element;
            m_Inner = Inner;
        }

        public override string ContentType { get { return m_Inner.ContentType; } }

        public override string MediaType { get { return m_Inner.MediaType; } }

        public override MessageVersion MessageVersion { get { return m_Inner.MessageVersion; } }

        public override bool IsContentTypeSupported(string contentType)
        {
            return m_Inner.IsContentTypeSupported(contentType);
        }

        public override T GetProperty<T>()
        {
            return m_Inner.GetProperty<T>();
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            int EncodedBytesRead = buffer.Count;
            Message Msg = m_Inner.ReadMessage(buffer, bufferManager, contentType);
            StringBuilder TraceMsg = null;
            SPIEnums.LogDetailLevels LogDetailLevel = default(SPIEnums.LogDetailLevels);
            ServiceTypes ServiceType = m_Element.ServiceType;
            MELRADEXThrottle.cMELRADEXThrottle.SaveReadStatistics(EncodedBytesRead, Msg, ref TraceMsg, ref LogDetailLevel, ref ServiceType);
            WriteTrace(TraceMsg);
            return Msg;
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            return m_Inner.ReadMessage(stream, maxSizeOfHeaders, contentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            ArraySegment<byte> Result = m_Inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            StringBuilder TraceMsg = null;
            SPIEnums.LogDetailLevels LogDetailLevel = default(SPIEnums.LogDetailLevels);
            ServiceTypes ServiceType = m_Element.ServiceType;
            MELRADEXThrottle.cMELRADEXThrottle.SaveWriteStatistics(Result.Count, message, Result.Count, ref TraceMsg, ref LogDetailLevel, ref ServiceType, m_Element.MaxMessageSize);
            WriteTrace(TraceMsg);
            return Result;
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            m_Inner.WriteMessage(message, stream);
        }

        private void WriteTrace(StringBuilder TraceMsg)
        {
            if (TraceMsg != null && TraceMsg.Length > 0 && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(TraceMsg.ToString(), true, true);
        }
    }
}
}
