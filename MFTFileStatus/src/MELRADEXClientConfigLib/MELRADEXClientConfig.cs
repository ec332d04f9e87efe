/*
 * Provides Identify Hubs, a dialog built in code that edits which computers in the service set's
 * connection configuration are marked as hubs. SchedulerServiceItem wraps a computer name for
 * display in the list. ConfigureConnections fills the caller's collection from the configurations
 * flagged MFTHub and lets the user add or remove names. On OK it rewrites the flags and saves the
 * configuration. The collection is edited in place, so it keeps the dialog's edits even when the
 * user cancels, although the configuration then stays unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandaRia;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;

namespace MELRADEXClientConfigLib
{
    /// <summary>A hub (scheduler service) the client connects to.</summary>
    public class SchedulerServiceItem
    {
        /// <summary>
        /// The name is kept as typed; the comparisons in ConfigureConnections ignore case.
        /// </summary>
        public SchedulerServiceItem(string ComputerName)
        {
            this.ComputerName = ComputerName;
        }

        public string ComputerName { get; }

        /// <summary>
        /// The ListBox shows each item through ToString, so the list displays the computer name.
        /// </summary>
        public override string ToString()
        {
            return ComputerName;
        }
    }

    /// <summary>
    /// Identify Hubs: lets the user list the hub computers this client connects to and saves them in
    /// the service set's connection configuration.
    /// </summary>
    public class MELRADEXClientConfig : IDisposable
    {
        private const string ModuleName = "MELRADEXClientConfig";
        private readonly SPIBase m_cSPI;
        private readonly ComServiceSet m_ServiceSet;
        private readonly SPIWPFLib.WPFTheme m_WPFThemes;
        /// <summary>
        /// This collection belongs to the caller and is cleared and refilled on each
        /// ConfigureConnections call.
        /// </summary>
        private readonly ObservableCollection<SchedulerServiceItem> m_SchedulerServiceItems;
        /// <summary>
        /// When this is null, the dialog is owned by Application.Current.MainWindow.
        /// </summary>
        private readonly Window m_Owner;
        private readonly Dispatcher m_Dispatcher;
        /// <summary>
        /// Used as the Identify Hubs window's icon.
        /// </summary>
        private readonly ImageSource m_Icon;

        public MELRADEXClientConfig(SPIBase cSPI, ComServiceSet ServiceSet, SPIWPFLib.WPFTheme WPFThemes,
            ObservableCollection<SchedulerServiceItem> SchedulerServiceItems, Window Owner, Dispatcher Dispatcher, ImageSource Icon)
        {
            m_cSPI = cSPI;
            m_ServiceSet = ServiceSet;
            m_WPFThemes = WPFThemes;
            m_SchedulerServiceItems = SchedulerServiceItems;
            m_Owner = Owner;
            m_Dispatcher = Dispatcher;
            m_Icon = Icon;
        }

        /// <summary>
        /// Shows the hub list; on OK the computers listed are marked as hubs (the others no longer)
        /// and the configuration is written. SchedulerServiceItems holds the hubs afterwards.
        /// </summary>
        public void ConfigureConnections()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = m_cSPI.SPIEnter(ModuleName + ".ConfigureConnections");
                SPIComConfig ComConfig = m_ServiceSet.clsSPIComConfig;
                // Clearing first makes the list start from the saved configuration each time the
                // dialog opens.
                m_SchedulerServiceItems.Clear();
                foreach (ServiceConfig Config in ComConfig.ServiceConfigList().Where(c => (c.Flags & MFTEnums.Server_ServiceConfigsFlags.MFTHub) != 0))
                    m_SchedulerServiceItems.Add(new SchedulerServiceItem(Config.ComputerName));

                // The ListBox is bound to the shared collection, so Add and Remove show at once.
                ListBox listHubs = new ListBox() { Height = 150, ItemsSource = m_SchedulerServiceItems };
                TextBox txtComputerName = new TextBox() { Width = 200 };
                Button btnAdd = new Button() { Content = "Add", Width = 70, Margin = new Thickness(4, 0, 0, 0) };
                Button btnRemove = new Button() { Content = "Remove", Width = 70, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                Button btnOK = new Button() { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(4) };
                Button btnCancel = new Button() { Content = "Cancel", Width = 80, IsCancel = true, Margin = new Thickness(4) };
                StackPanel panelAdd = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                panelAdd.Children.Add(txtComputerName);
                panelAdd.Children.Add(btnAdd);
                StackPanel panelButtons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                panelButtons.Children.Add(btnOK);
                panelButtons.Children.Add(btnCancel);
                StackPanel panelPage = new StackPanel() { Margin = new Thickness(10) };
                panelPage.Children.Add(new TextBlock() { Text = "Hub computers:" });
                panelPage.Children.Add(listHubs);
                panelPage.Children.Add(btnRemove);
                panelPage.Children.Add(panelAdd);
                panelPage.Children.Add(panelButtons);
                Window HubsWindow = new Window() { Title = "Identify Hubs", Content = panelPage, SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = m_Icon,
                    Owner = m_Owner ?? Application.Current.MainWindow };
                btnAdd.Click += (s, e) =>
                {
                    string Name = txtComputerName.Text.Trim();
                    // Blank names and duplicates are ignored without regard to case, so "server1"
                    // is not added while "SERVER1" is listed; the box is cleared either way.
                    if (Name.Length > 0 && !m_SchedulerServiceItems.Any(h => string.Equals(h.ComputerName, Name, StringComparison.OrdinalIgnoreCase)))
                        m_SchedulerServiceItems.Add(new SchedulerServiceItem(Name));
                    txtComputerName.Text = "";
                };
                btnRemove.Click += (s, e) =>
                {
                    // Remove does nothing when no hub is selected.
                    if (listHubs.SelectedItem is SchedulerServiceItem Item)
                        m_SchedulerServiceItems.Remove(Item);
                };
                // OK closes the dialog with DialogResult true; Cancel, being IsCancel, closes it
                // without a true result.
                btnOK.Click += (s, e) => HubsWindow.DialogResult = true;
                m_WPFThemes.SetWindowToTheme(HubsWindow);
                // Any result other than OK returns before the configuration is touched.
                if (HubsWindow.ShowDialog() != true)
                    return;

                // The first pass clears only the MFTHub bit on configurations that are no longer
                // listed; their other flags are kept by the mask.
                foreach (ServiceConfig Config in ComConfig.ServiceConfigList())
                {
                    if (!m_SchedulerServiceItems.Any(h => string.Equals(h.ComputerName, Config.ComputerName, StringComparison.OrdinalIgnoreCase)))
                        Config.Flags &= ~MFTEnums.Server_ServiceConfigsFlags.MFTHub;
                }
                // The second pass sets MFTHub on the configuration found or created for each
                // listed name, so a newly typed computer gets an entry.
                foreach (SchedulerServiceItem Hub in m_SchedulerServiceItems)
                {
                    ServiceConfig Config = ComConfig.FindOrCreateServiceConfig(Hub.ComputerName, "");
                    Config.Flags |= MFTEnums.Server_ServiceConfigsFlags.MFTHub;
                }
                // The configuration is written only after both passes, and it is not written if an
                // exception occurs before this line. The finally only ends the trace, so the
                // exception reaches the caller.
                ComConfig.WriteXMLDatabase();
            }
            finally
            {
                m_cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
