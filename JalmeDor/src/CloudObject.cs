/*
 * Models one cloud storage node, whether bucket, container, folder or file, both as a data
 * contract and as a bindable tree item. Name, dates, type, path and length are serialized. The
 * tree state (Children, ParentObject and the selected, expanded and load-on-demand switches) is
 * local and raises PropertyChanged so a bound view can follow it. Expanding a node also expands
 * its ancestors through ParentObject.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
    [DataContract(Namespace = "http://BravaDor.com/FileIOService")]
    public class CloudObject : INotifyPropertyChanged
    {
        [DataMember(Order = 1)]
        public string Name { set; get; }
        [DataMember(Order = 2)]
        public DateTime CreateDate { set; get; }
        [DataMember(Order = 3)]
        public DateTime ModificationDate { set; get; }
        /// <summary>
        /// Held as int; ToString casts it to ObjTypes for display, and a value with no name prints
        /// as its number.
        /// </summary>
        [DataMember(Order = 4)]
        public int ObjType { set; get; }
        [DataMember(Order = 5)]
        public string FullPath { set; get; }
        [DataMember(Order = 6)]
        public Int64 ObjLength { set; get; } = 0;
        /// <summary>
        /// The setter raises Children on every assignment, even of the same collection; changes
        /// inside the collection are reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<CloudObject> Children
        {
            set
            {
                m_Children = value;
                OnPropertyChanged("Children");
            }
            get
            {
                return m_Children;
            }
        }
        public bool IsSelected
        {
            set
            {
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
            get { return m_IsSelected; }
        }
        public bool IsExpanded
        {
            set
            {
                // Any change, true or false, sets the parent's IsExpanded to true. That repeats
                // upward until a parent is already expanded or ParentObject is null, so the
                // ancestors' notifications fire before this node's.
                if (value != m_IsExpanded)
                {
                    m_IsExpanded = value;
                    if (ParentObject != null)
                        ParentObject.IsExpanded = true;
                    OnPropertyChanged("IsExpanded");
                }
            }
            get { return m_IsExpanded; }
        }
        public bool IsLoadOnDemandEnabled
        {
            set
            {
                if (value != this.m_IsLoadOnDemandIsEnabled)
                {
                    this.m_IsLoadOnDemandIsEnabled = value;
                    OnPropertyChanged("IsLoadOnDemandEnabled");
                }
            }
            get
            {
                return this.m_IsLoadOnDemandIsEnabled;
            }
        }
        public CloudObject ParentObject { set; get; }

        /// <summary>
        /// Load on demand starts enabled for every new object.
        /// </summary>
        private bool m_IsLoadOnDemandIsEnabled = true;
        private ObservableCollection<CloudObject> m_Children;
        private bool m_IsSelected;
        private bool m_IsExpanded;

        public enum ObjTypes
        {
            Unspecified = 0,
            AmazonBucket = 1,
            AzureContainer = 2,
            GoogleBucket = 3,
            AmazonFolder = 4,
            AmazonFile = 5,
            AzureBlob = 6,
            GoogleFile = 7,
            AzureFolder = 8
        }

        public override string ToString()
        {
            var SbStr = new StringBuilder(2048);
            SbStr.AppendFormat("CloudObject: ObjType={0}", (ObjTypes) ObjType);
            SbStr.AppendFormat(", Name={0}", Name);
            // hh is the 12-hour hour and FFF drops trailing zeros, so 14:05:07.500 is written as
            // 02:05:07.5 after the short date.
            SbStr.AppendFormat(", CreateDate={0:d} {0:hh:mm:ss.FFF}", CreateDate);
            SbStr.AppendFormat(", ModificationDate={0:d} {0:hh:mm:ss.FFF}", ModificationDate);
            SbStr.AppendFormat(", FullPath={0}", FullPath);
            SbStr.AppendFormat(", ObjLength={0}", ObjLength);
            SbStr.Append(Environment.NewLine);
            SbStr.AppendFormat("    Children={0}", Children == null ? "Nothing" : Children.Count.ToString());
            SbStr.AppendFormat(", ParentObject={0}", ParentObject == null ? "None" : ParentObject.Name);
            SbStr.AppendFormat(", IsExpanded={0}", IsExpanded);
            SbStr.AppendFormat(", IsLoadOnDemandEnabled={0}", IsLoadOnDemandEnabled);
            SbStr.AppendFormat(", IsSelected={0}", IsSelected);
            return SbStr.ToString();
        }

        // This is defined per INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null or empty name raises nothing. Any exception from a handler is swallowed, and
        /// handlers after the one that threw are skipped.
        /// </summary>
        private void OnPropertyChanged(string propname)
        {
            try
            {
                if (String.IsNullOrEmpty(propname))
                    return;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propname));
            }
            catch (Exception)
            {
                /* ignored */
            }
        }
    }
}
