// Stand-in for Telerik UI for WPF: the ribbon window, view, tabs, groups, buttons and backstage this
// project uses, with only the members its code and XAML use.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Telerik.Windows.Controls.RibbonView;

namespace Telerik.Windows.Controls.RibbonView
{
    /// <summary>Size of a ribbon button.</summary>
    public enum ButtonSize { Small, Medium, Large }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Window that hosts a RadRibbonView.</summary>
    public class RadRibbonWindow : Window { }

    /// <summary>
    /// Ribbon: a tab control of RadRibbonTab items with a backstage and a help button. Its first tab is the application
    /// button: selecting it opens the backstage (IsBackstageOpen), shown as that tab's content, so the backstage is in the
    /// window's logical tree and its bindings and commands reach the window; closing it goes back to the last ribbon tab.
    /// </summary>
    public class RadRibbonView : RadTabControlBase
    {
        public static readonly DependencyProperty ApplicationNameProperty =
            DependencyProperty.Register(nameof(ApplicationName), typeof(string), typeof(RadRibbonView), new PropertyMetadata(""));
        public static readonly DependencyProperty ApplicationButtonContentProperty =
            DependencyProperty.Register(nameof(ApplicationButtonContent), typeof(object), typeof(RadRibbonView), new PropertyMetadata(null));
        public static readonly DependencyProperty HelpButtonVisibilityProperty =
            DependencyProperty.Register(nameof(HelpButtonVisibility), typeof(Visibility), typeof(RadRibbonView), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty BackstageProperty = DependencyProperty.Register(nameof(Backstage), typeof(RadRibbonBackstage), typeof(RadRibbonView),
            new PropertyMetadata(null, (d, e) => ((RadRibbonView)d).m_ApplicationTab.Content = e.NewValue));
        public static readonly DependencyProperty IsBackstageOpenProperty = DependencyProperty.Register(nameof(IsBackstageOpen), typeof(bool), typeof(RadRibbonView),
            new PropertyMetadata(false, (d, e) => ((RadRibbonView)d).OnIsBackstageOpenChanged((bool)e.NewValue)));
        public static readonly RoutedEvent HelpRequestedEvent = EventManager.RegisterRoutedEvent(
            "HelpRequested", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadRibbonView));

        private readonly RadTabItem m_ApplicationTab = new RadTabItem();
        private object m_LastTab;

        static RadRibbonView()
        {
            // The backstage's page changes bubble up as the same event: the ribbon's handlers get only its own tabs' changes.
            EventManager.RegisterClassHandler(typeof(RadRibbonView), SelectionChangedEvent,
                new RadSelectionChangedEventHandler((sender, e) => e.Handled |= e.Source != sender));
        }

        public RadRibbonView()
        {
            m_ApplicationTab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(ApplicationButtonContent)) { Source = this, TargetNullValue = "File" });
            Items.Add(m_ApplicationTab);
        }

        public string ApplicationName { get { return (string)GetValue(ApplicationNameProperty); } set { SetValue(ApplicationNameProperty, value); } }
        public object ApplicationButtonContent { get { return GetValue(ApplicationButtonContentProperty); } set { SetValue(ApplicationButtonContentProperty, value); } }
        public Visibility HelpButtonVisibility { get { return (Visibility)GetValue(HelpButtonVisibilityProperty); } set { SetValue(HelpButtonVisibilityProperty, value); } }
        public bool IsBackstageOpen { get { return (bool)GetValue(IsBackstageOpenProperty); } set { SetValue(IsBackstageOpenProperty, value); } }
        public RadRibbonBackstage Backstage { get { return (RadRibbonBackstage)GetValue(BackstageProperty); } set { SetValue(BackstageProperty, value); } }

        /// <summary>The selected ribbon tab.</summary>
        public RadRibbonTab SelectedTab { get { return SelectedItem as RadRibbonTab; } set { SelectedItem = value; } }

        public event EventHandler<RadRoutedEventArgs> HelpRequested
        {
            add { AddHandler(HelpRequestedEvent, value); }
            remove { RemoveHandler(HelpRequestedEvent, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The backstage starts closed, on the first ribbon tab.
            if (SelectedIndex < 0 && Items.Count > 1)
                SelectedIndex = 1;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem != m_ApplicationTab)
                m_LastTab = SelectedItem;
            SetCurrentValue(IsBackstageOpenProperty, SelectedItem == m_ApplicationTab);
        }

        private void OnIsBackstageOpenChanged(bool open)
        {
            if (open)
                SelectedItem = m_ApplicationTab;
            else if (SelectedItem == m_ApplicationTab)
                SelectedItem = m_LastTab;
        }
    }

    /// <summary>Ribbon tab: a tab item whose content is its row of groups.</summary>
    [ContentProperty("Items")]
    public class RadRibbonTab : RadTabItem
    {
        private readonly ItemsControl m_Groups = new ItemsControl();

        public RadRibbonTab()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            m_Groups.ItemsPanel = new ItemsPanelTemplate(panel);
            Content = m_Groups;
        }

        public ItemCollection Items { get { return m_Groups.Items; } }
    }

    /// <summary>Ribbon group: a headed set of ribbon controls.</summary>
    public class RadRibbonGroup : HeaderedItemsControl { }

    /// <summary>Ribbon button whose Text is its content.</summary>
    public class RadRibbonButton : RadButton
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(RadRibbonButton),
            new PropertyMetadata(null, (d, e) => ((RadRibbonButton)d).Content = e.NewValue));
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(ButtonSize), typeof(RadRibbonButton), new PropertyMetadata(ButtonSize.Large));

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public ButtonSize Size { get { return (ButtonSize)GetValue(SizeProperty); } set { SetValue(SizeProperty, value); } }
    }

    /// <summary>Ribbon combo box.</summary>
    public class RadRibbonComboBox : RadComboBox { }

    /// <summary>The ribbon's backstage (application menu) pages.</summary>
    public class RadRibbonBackstage : RadTabControl { }

    /// <summary>Backstage page or command; Click is raised when it is clicked.</summary>
    public class RadRibbonBackstageItem : RadTabItem
    {
        public static readonly DependencyProperty IsDefaultProperty =
            DependencyProperty.Register(nameof(IsDefault), typeof(bool), typeof(RadRibbonBackstageItem), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSelectableProperty =
            DependencyProperty.Register(nameof(IsSelectable), typeof(bool), typeof(RadRibbonBackstageItem), new PropertyMetadata(true));
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RadRibbonBackstageItem));

        public bool IsDefault { get { return (bool)GetValue(IsDefaultProperty); } set { SetValue(IsDefaultProperty, value); } }
        public bool IsSelectable { get { return (bool)GetValue(IsSelectableProperty); } set { SetValue(IsSelectableProperty, value); } }

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
            if (!IsSelectable)
                e.Handled = true;
            else
                base.OnMouseLeftButtonDown(e);
        }
    }
}
