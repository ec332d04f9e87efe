// Stand-in for Telerik UI for WPF: the general controls (Telerik.Windows.Controls) this project uses,
// each on the WPF control nearest to it, with only the members its code and XAML use.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>Button.</summary>
    public class RadButton : Button { }

    /// <summary>Combo box.</summary>
    public class RadComboBox : ComboBox { }

    /// <summary>List box.</summary>
    public class RadListBox : ListBox { }

    /// <summary>Group box.</summary>
    public class GroupBox : System.Windows.Controls.GroupBox { }

    /// <summary>Tab item.</summary>
    public class RadTabItem : TabItem { }

    /// <summary>Tab control.</summary>
    public class RadTabControl : RadTabControlBase { }

    /// <summary>Selection change arguments of the tab controls; Handled in the preview event refuses the change.</summary>
    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems)
            : base(routedEvent, removedItems, addedItems) { }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            if (genericHandler is RadSelectionChangedEventHandler handler)
                handler(genericTarget, this);
            else
                base.InvokeEventHandler(genericHandler, genericTarget);
        }
    }

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    /// <summary>
    /// Tab control whose SelectionChanged bubbles (so nested tab controls' changes reach the outer one)
    /// and whose PreviewSelectionChanged, when handled, keeps the old tab selected.
    /// </summary>
    public class RadTabControlBase : System.Windows.Controls.TabControl
    {
        public static readonly RoutedEvent PreviewSelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "PreviewSelectionChanged", RoutingStrategy.Bubble, typeof(RadSelectionChangedEventHandler), typeof(RadTabControlBase));
        public static readonly new RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(RadSelectionChangedEventHandler), typeof(RadTabControlBase));

        private bool m_Reverting;

        public event RadSelectionChangedEventHandler PreviewSelectionChanged
        {
            add { AddHandler(PreviewSelectionChangedEvent, value); }
            remove { RemoveHandler(PreviewSelectionChangedEvent, value); }
        }

        public new event RadSelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (m_Reverting)
                return;
            var preview = new RadSelectionChangedEventArgs(PreviewSelectionChangedEvent, e.RemovedItems, e.AddedItems);
            RaiseEvent(preview);
            if (preview.Handled && e.RemovedItems.Count > 0)
            {
                m_Reverting = true;
                SelectedItem = e.RemovedItems[0];
                m_Reverting = false;
                return;
            }
            base.OnSelectionChanged(e);
            RaiseEvent(new RadSelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
        }
    }

    /// <summary>Content control that shows BusyContent over its content while IsBusy.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false));
        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(RadBusyIndicator), new PropertyMetadata(null));

        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public object BusyContent { get { return GetValue(BusyContentProperty); } set { SetValue(BusyContentProperty, value); } }
    }

    /// <summary>Text box with a watermark shown while it is empty.</summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox), new PropertyMetadata(null));

        public object WatermarkContent { get { return GetValue(WatermarkContentProperty); } set { SetValue(WatermarkContentProperty, value); } }

        /// <summary>The text as currently typed.</summary>
        public string CurrentText { get { return Text; } set { Text = value; } }
    }

    /// <summary>Password box with a watermark (WPF's PasswordBox is sealed, so this wraps one).</summary>
    public class RadPasswordBox : ContentControl
    {
        private readonly PasswordBox m_Box = new PasswordBox();

        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadPasswordBox), new PropertyMetadata(null));

        public RadPasswordBox()
        {
            Content = m_Box;
            m_Box.PasswordChanged += (s, e) => PasswordChanged?.Invoke(this, e);
        }

        public event RoutedEventHandler PasswordChanged;
        public object WatermarkContent { get { return GetValue(WatermarkContentProperty); } set { SetValue(WatermarkContentProperty, value); } }
        public string Password { get { return m_Box.Password; } set { m_Box.Password = value; } }
    }

    /// <summary>Chart placeholder: the project only places it.</summary>
    public class RadCartesianChart : Control { }

    /// <summary>Visual tree helpers.</summary>
    public static class ParentOfTypeExtensions
    {
        /// <summary>The nearest ancestor of type T (visual tree, else logical tree), or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = element == null ? null : GetParent(element);
            while (parent != null && !(parent is T))
                parent = GetParent(parent);
            return (T)parent;
        }

        internal static DependencyObject GetParent(DependencyObject element)
        {
            DependencyObject parent = (element is Visual || element is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(element) : null;
            return parent ?? LogicalTreeHelper.GetParent(element);
        }

        /// <summary>The first descendant of type T in the visual tree, or null.</summary>
        internal static T ChildOfType<T>(DependencyObject element) where T : DependencyObject
        {
            int count = element is Visual ? VisualTreeHelper.GetChildrenCount(element) : 0;
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                T found = child as T ?? ChildOfType<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
