/*
 * Code-behind for a modal WPF dialog that asks the user to confirm starting rule sets. It exposes
 * two rule-set lists for binding and raises PropertyChanged when either list is replaced. Changes
 * inside RuleSetsToStart are reported by the ObservableCollection itself. The constructor wires
 * the Loaded and button handlers once. Loaded copies the main window's icon, applies the theme to
 * the window and both panels, makes the window its own DataContext and fits it onto the screen.
 * Start and Cancel only set DialogResult, and the caller of ShowDialog reads the outcome and acts
 * on the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Forms;
using MFTDbHubLib;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleStartWindow.xaml
    /// </summary>
    public partial class ScheduleStartWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private string ModuleName = "ScheduleStartWindow";

        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached at most once, even if the method is
        /// called again.
        /// </summary>
        private bool EventsSubscribed;

        private List<RuleSet> _AfftectedRuleSets;
        public List<RuleSet> AffectedRuleSets
        {
            get
            {
                return this._AfftectedRuleSets;
            }
            set
            {
                this._AfftectedRuleSets = value;
                // Notifies only when the whole list is replaced; adding to or removing from the
                // List in place raises nothing.
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("AffectedRuleSets"));
                }
            }
        }

        /// <summary>
        /// Starts as an empty collection, so bindings see an empty list rather than null until a
        /// caller replaces it.
        /// </summary>
        private ObservableCollection<RuleSet> _RuleSetsToStart = new ObservableCollection<RuleSet>();
        public ObservableCollection<RuleSet> RuleSetsToStart
        {
            get
            {
                return this._RuleSetsToStart;
            }
            set
            {
                this._RuleSetsToStart = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("RuleSetsToStart"));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ScheduleStartWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            this.Loaded += ScheduleStartWindow_Loaded;
            btnCancel.Click += btnCancel_Click;
            btnStart.Click += btnStart_Click;
        }

        private void ScheduleStartWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                // RoutineIdx stays 0 if SPIEnter throws, and the finally block passes whatever
                // value it holds to SPIExit.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ScheduleStartWindow_Loaded", LandaRia.SPIBase.EnterExitTraceLevels.Normal);

                Icon = Globals.g_MainWindow.Icon;

                Globals.g_WPFThemes.SetWindowToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage2, null, null, null, true, true, false);

                // Bindings in the window's XAML resolve against this window's own properties from
                // here on.
                DataContext = this;
                SPIWPFLib.WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                // Any failure while loading is reported through the theme helper and not rethrown,
                // so the window still opens.
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #region Button Clicks
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return this value.
            this.DialogResult = false;
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        #endregion Button Clicks
    }
}
