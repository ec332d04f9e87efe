/*
 * Holds one recently used database entry as a bindable object, raising PropertyChanged only when a
 * setter gets a value different from the stored one. DisplayName is built from ToString, so the
 * instance-name and database-name setters also announce DisplayName to let bound views refresh the
 * label.
 */
using System;
using System.Windows;
using WelreRix;
using WelreRix;
using LandaRia;
using System.ComponentModel;

namespace SyncSQLDBLib
{
        public class DbMRUItem :INotifyPropertyChanged
    {
         private
            int _Ordinal;
      

        private string _SQLInstanceName = "";
        private string _SQLFailoverPartner = "";

        private string _DatabaseName = "";
       
        private DateTime _LastAccess = SPIBase.DBDateZero;
        public Guid DBConfigId { get; set; } = Guid.Empty;
        /// <summary>
        /// Computed on every read as "mrulist|" plus the Guid in its default hyphenated form;
        /// changing DBConfigId raises no notification for it.
        /// </summary>
        public string MRUCommandParm 
        { 
            get 
            {
                return string.Format("mrulist|{0}",DBConfigId);
            } 
        }
        public string SQLInstanceName
        {
            get
            {
                return _SQLInstanceName;
            }
            set
            {
                // String comparison is case-sensitive, so changing "srv" to "SRV" counts as a
                // change and raises both events.
                if (value != _SQLInstanceName)
                {
                    _SQLInstanceName = value;
                    OnPropertyChanged("SQLInstanceName");
                    OnPropertyChanged("DisplayName");
                }

            }
        }

        public string SQLFailoverPartner
        {
            get
            {
                return _SQLFailoverPartner;
            }
            set
            {
                // The failover partner is not part of DisplayName, so only its own name is
                // announced.
                if (value != _SQLFailoverPartner)
                {
                    _SQLFailoverPartner = value;
                    OnPropertyChanged("SQLFailoverPartner");
                }

            }
        }
        public string DatabaseName
        {
            get
            {
                return _DatabaseName;

            }
            set
            {
                if (value != _DatabaseName)
                {
                    _DatabaseName = value;
                    OnPropertyChanged("DatabaseName");
                    OnPropertyChanged("DisplayName");
                }

            }
        }
        public string DisplayName { get { return ToString(); } }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as string literals, so renaming a property means updating
        /// these strings by hand; with no handler attached nothing happens.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// These auto-properties raise no change events, so bound views won't see later
        /// assignments.
        /// </summary>
        public string Register1 { get; set; } = "";
        public string Register2 { get; set; } = "";
        public bool SqlOnlyForHub { get; set; } = false;
        
        public int Ordinal 
        { 
            get
            {
                return _Ordinal;
            }
            set
            {
                if (value!= _Ordinal)
                {
                    _Ordinal = value;
                    OnPropertyChanged("Ordinal");
                }    
            }
        
        }
        public DateTime LastAccess 
        {
            get
            {
                return _LastAccess;
            }
            set
            {
                if (value != _LastAccess)
                {
                    _LastAccess = value;
                    OnPropertyChanged("LastAccess");  
                }
            }
        }
        public override string ToString()
        {
            // Example: instance "SRV\SQL" and database "Sales" give "Database: SRV\SQL Sales".
            return string.Format("Database: {0} {1}", SQLInstanceName, DatabaseName);
        }
    }
}
