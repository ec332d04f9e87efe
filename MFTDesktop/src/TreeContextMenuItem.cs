/*
 * Plain data holder for one tree context-menu entry, read through its properties. The icon is
 * looked up in the application resources by name, and child entries are kept in a string-keyed
 * dictionary so menus can nest.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MFTDesktop
{
    public class TreeContextMenuItem
    {
        /// <summary>
        /// Because IsEnabled is set to true after Visibility, an item built as Collapsed still
        /// starts enabled; only later Visibility assignments disable it.
        /// </summary>
        public TreeContextMenuItem(string Key, string Text, string ImageName, bool IsSeparator, Visibility ItemVisibility, RoutedUICommand Command)
        {
            this.Key = Key;
            this.Text = Text;
            this.ImageResourceName = ImageName;
            this.IsSeparator = IsSeparator;
            this.Visibility = ItemVisibility;
            this.IsEnabled = true;
            this.Command = Command;
        }

        public string Key { get; set; }

        public string Text { get; set; }

        public string ImageResourceName { get; set; }

        public bool IsSeparator { get; set; }

        private Visibility m_Visibility;
        public Visibility Visibility
        {
            get { return m_Visibility; }
            // Collapsing disables the item; setting any other visibility does not re-enable it.
            set { m_Visibility = value; if (m_Visibility == Visibility.Collapsed) IsEnabled = false; }
        }

        public bool IsEnabled { get; set; }

        public object Icon { get { return Application.Current.Resources[ImageResourceName]; } }

        public RoutedUICommand Command { get; set; }

        private Dictionary<string, TreeContextMenuItem> m_SubItems = new Dictionary<string,TreeContextMenuItem>();
        public Dictionary<string, TreeContextMenuItem> SubItems { get { return m_SubItems; } }
    }
}
