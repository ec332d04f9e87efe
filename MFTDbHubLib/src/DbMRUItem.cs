/*
 * Holds one most-recently-used database entry for a hub, with its config id, SQL instance and
 * database names, position and last-access time. It raises PropertyChanged so bound views can
 * refresh. The instance and database setters also announce DisplayName, because that value is
 * rebuilt from ToString. Each notifying setter fires only when the new value differs from the
 * stored one.
 */
using System;
using WelreRix;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
namespace MFTDbHubLib {      
    public class DbMRUItem : System.ComponentModel.INotifyPropertyChanged {
        public Guid DBConfigId {get; set;}
        public string HubName { get; set;}
        public short HubId { get; set; }
        /// <summary>
        /// Built on every read as "mrulist|" followed by DBConfigId in the default hyphenated Guid
        /// format.
        /// </summary>
        public string MRUCommandParm { get { return string.Format("mrulist|{0}", DBConfigId.ToString()); } }

        private string _SQLInstanceName = "";
        private string _DatabaseName = "";
        public string Register1 { get; set; } = "";
        public string Register2 { get; set; } = "";
        /// <summary>
        /// Starts at LandaRia.SPIBase.DBDateZero rather than DateTime's default until LastAccess is
        /// assigned.
        /// </summary>
        private DateTime _LastAccess = LandaRia.SPIBase.DBDateZero;

        public string SQLInstanceName {
            get { return _SQLInstanceName; }
            set {
                if (value != _SQLInstanceName) {
                    _SQLInstanceName = value;
                    OnPropertyChanged("SQLInstanceName");
                    OnPropertyChanged("DisplayName");
                }
            }
        }
        public string DatabaseName {
            get { return _DatabaseName; }
            set {
                if (value != _DatabaseName) {
                    _DatabaseName = value;
                    OnPropertyChanged("DatabaseName");
                    OnPropertyChanged("DisplayName");
                }
            }
        }
        /// <summary>
        /// Has no backing field, so listeners learn of changes only through the two name setters;
        /// setting HubName raises no event.
        /// </summary>
        public string DisplayName { get { return ToString(); } }
        public bool SqlOnlyForHub {get; set;}

        private int _Ordinal;
        public int Ordinal {
            get { return _Ordinal; }
            set {
                if (value != _Ordinal) {
                    _Ordinal = value;
                    OnPropertyChanged("Ordinal");
                }
            }
        }

        public DateTime LastAccess {
            get { return _LastAccess; }
            set {
                if (value != _LastAccess) {
                    _LastAccess = value;
                    OnPropertyChanged("LastAccess");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// With hub "A", instance "S1" and database "D" this gives "MFT Hub=A, Database=S1, D".
        /// </summary>
        public override string ToString() {
            return string.Format("MFT Hub={0}, Database={1}, {2}", HubName, SQLInstanceName, DatabaseName);
        }

    }
}
