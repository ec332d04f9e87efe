/*
 * Themes this control and its two panels on its first load; a flag set after theming makes every
 * later Loaded event do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using MFTCommonLib;
using Telerik.Windows.Controls;

namespace MFTDesktop.Controls;

/// <summary>
/// Interaction logic for RuleSetQuickControl.xaml
/// </summary>
public partial class RuleSetQuickControl : UserControl
{
    private bool m_ControlLoaded = false;
    private bool EventsSubscribed = false;

    public RuleSetQuickControl()
    {
        this.InitializeComponent();

        this.SubscribeToEvents();
    }

    private void RuleSetGeneral_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded again whenever the control re-enters the visual tree, so this check
        // limits theming to the first load.
        if (!this.m_ControlLoaded)
        {
            Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
            Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null, true, true, false);
            Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions, null, null, null, true, true, false);

            this.m_ControlLoaded = true;
        }
    }

    private void SubscribeToEvents()
    {
        // Keeps the Loaded handler from being attached twice, which would make it run twice per
        // load.
        if (EventsSubscribed)
        {
            return;
        }
        EventsSubscribed = true;
        this.Loaded += new System.Windows.RoutedEventHandler(this.RuleSetGeneral_Loaded);
    }
}
