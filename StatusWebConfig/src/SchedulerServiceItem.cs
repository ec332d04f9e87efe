using SPIComConfigLib;
using SPIComServiceSetLib;
using System;
using System.ComponentModel;

namespace StatusWebConfig
{
    /// <summary>
    /// One server of the Connections tab: its service configuration and the service item that
    /// connects to it. Items sort by display name.
    /// </summary>
    internal class SchedulerServiceItem : INotifyPropertyChanged, IComparable<SchedulerServiceItem>
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public SchedulerServiceItem(ServiceConfig ServiceConfig, ComServiceItem ComService)
        {
            this.ServiceConfig = ServiceConfig;
            this.ComService = ComService;
        }

        public ServiceConfig ServiceConfig { get; }
        public ComServiceItem ComService { get; set; }

        public string DisplayName => ComService.DisplayName(false);
        public bool StatusConnected => ComService.StatusConnected;

        /// <summary>
        /// Called when the service item was replaced or its connection changed, so the bound
        /// combo and grid show the current values.
        /// </summary>
        public void ConnectionStatusChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisplayName"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StatusConnected"));
        }

        public int CompareTo(SchedulerServiceItem Other)
        {
            return string.Compare(DisplayName, Other?.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
