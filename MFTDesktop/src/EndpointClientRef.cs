namespace MFTDesktop
{
    using System;
    using System.ComponentModel;

    /// <summary>Reference to a client endpoint machine.</summary>
    public class EndpointClientRef : INotifyPropertyChanged
    {
        /// <summary> Machine name </summary>
        private string m_MachineName;

        /// <summary> Machine name in upper case </summary>
        private string m_MachineNameUpper;

        /// <summary> Server ID </summary>
        private int m_ServerId;

        /// <summary>
        /// Gets name for drop list
        /// </summary>
        public string DisplayName
        {
            get
            {
                string NewLabel = "Existing";
                if (IsNew)
                {
                    NewLabel = "New";
                }

                // Gives e.g. "PC01(New)", or "(Existing)" before MachineName is set. IsNew raises
                // no notification, so a bound label refreshes only when MachineName changes.
                return string.Format("{0}({1})", m_MachineName, NewLabel);
            }
        }

        /// <summary>
        /// Gets or sets machine name. Invariant.
        /// </summary>
        public string MachineName
        {
            get
            {
                return m_MachineName;
            }

            set
            {
                // Null becomes empty and only spaces are trimmed, so "  PC01 " stores "PC01" while
                // tabs stay.
                string MachineNameAmended = (value ?? string.Empty).Trim(new char[] { ' ' });

                // The comparison is case-sensitive, so "pc01" after "PC01" counts as a change. The
                // field starts null, so a first set to empty still raises events.
                if (MachineNameAmended != m_MachineName)
                {
                    m_MachineName = MachineNameAmended;
                    // Invariant casing keeps MachineNameUpper independent of the current culture.
                    // It stays null until MachineName is first set.
                    m_MachineNameUpper = m_MachineName.ToUpperInvariant();
                    // Both fields are updated before any event, so handlers of all three
                    // notifications read matching values.
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MachineName"));
                    }

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MachineNameUpper"));
                    }

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("DisplayName"));
                    }
                }
            }
        }

        /// <summary>
        /// Gets machine name. Guaranteed to be in Invariant.
        /// </summary>
        public string MachineNameUpper
        {
            get
            {
                return m_MachineNameUpper;
            }
        }

        /// <summary> Gets or sets server ID </summary>
        public int ServerId
        {
            get
            {
                return m_ServerId;
            }

            set
            {
                if (value != m_ServerId)
                {
                    m_ServerId = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ServerId"));
                    }
                }
            }
        }

        /// <summary> Gets or sets a value indicating whether is new </summary>
        public bool IsNew { get; set; }

        /// <summary> Gets or sets a value indicating whether is the end point deleted </summary>
        public bool IsRemoved { get; set; }

        /// <summary> Gets or sets a value indicating whether is the already exists in the list </summary>
        public bool AlreadyInList { get; set; }

        /// <summary> Gets or sets the polling SetId in case is must be removed</summary>
        public Guid RuleSetId { get; set; }

        /// <summary> Handler for interface, Property  Changed Event</summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
