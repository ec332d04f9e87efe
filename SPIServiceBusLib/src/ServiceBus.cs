using System;
using System.Threading;
using BraleLix;
using ZalveDor;

namespace MELRADEXServiceBusLib
{
    /// <summary>
    /// The in-process meeting point of the services and the clients that share one process. The
    /// services register on the buses (SPIIOBus, MELRADEXJrnlBus, MELRADEXStatusBus), and what the
    /// services send back to an in-process client is signalled on ConnectorSet. Also records when
    /// the computer last woke from sleep, found as a gap in its own timer.
    /// </summary>
    public class ServiceBus : IDisposable
    {
        // Trace lines kept in memory by a service's worker threads.
        public const int DefaultBufferedLinesMax = 1000;
        private const int WakeCheckMS = 10000;

        public static ServiceBus cServiceBus;

        private Timer m_WakeTimer;
        private DateTime m_LastTick = DateTime.UtcNow;

        /// <summary>
        /// UTC time the computer last resumed; MinValue if it has not slept while the bus ran.
        /// </summary>
        public DateTime LastWakeTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// The in-process clients' connector set; service replies that skip WCF are signalled here.
        /// </summary>
        public MELRADEXConnectorSet ConnectorSet { get; set; }

        public ServiceBus(MELRADEXConnectorSet ConnectorSet, IFileIOService FileIOService = null)
        {
            this.ConnectorSet = ConnectorSet;
            if (FileIOService != null)
                SPIIOBus.ptrFileIOService = FileIOService;
            cServiceBus = this;
            m_WakeTimer = new Timer(WakeCheck, null, WakeCheckMS, WakeCheckMS);
        }

        // A tick arriving much later than its period means the computer was asleep in between.
        private void WakeCheck(object State)
        {
            DateTime Now = DateTime.UtcNow;
            if ((Now - m_LastTick).TotalMilliseconds > WakeCheckMS * 3)
                LastWakeTime = Now;
            m_LastTick = Now;
        }

        public void Dispose()
        {
            if (m_WakeTimer != null)
            {
                m_WakeTimer.Dispose();
                m_WakeTimer = null;
            }
            if (ReferenceEquals(cServiceBus, this))
                cServiceBus = null;
        }
    }
}
