// Stand-in for Telerik UI for WPF: the tree view, its items and events, and the context menu this
// project uses, with only the members its code and XAML use.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows
{
    /// <summary>Routed event arguments of the stand-in controls.</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs() { }
        public RadRoutedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            if (genericHandler is EventHandler<RadRoutedEventArgs> handler)
                handler(genericTarget, this);
            else
                base.InvokeEventHandler(genericHandler, genericTarget);
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Arguments of RadTreeView.ItemPrepared.</summary>
    public class RadTreeViewItemPreparedEventArgs : EventArgs
    {
        public RadTreeViewItemPreparedEventArgs(RadTreeViewItem preparedItem) { PreparedItem = preparedItem; }

        public RadTreeViewItem PreparedItem { get; }
    }

    /// <summary>
    /// Tree view with load-on-demand (LoadOnDemand is raised from an item expanded without children),
    /// a Selected event from the selected item, a SelectionChanged event and path look-ups.
    /// </summary>
    public class RadTreeView : TreeView
    {
        public static readonly DependencyProperty IsLoadOnDemandEnabledProperty =
            DependencyProperty.Register(nameof(IsLoadOnDemandEnabled), typeof(bool), typeof(RadTreeView), new PropertyMetadata(false));
        public static readonly DependencyProperty IsOptionElementsEnabledProperty =
            DependencyProperty.Register(nameof(IsOptionElementsEnabled), typeof(bool), typeof(RadTreeView), new PropertyMetadata(false));
        public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent(
            "LoadOnDemand", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));
        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(
            "Selected", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));

        public bool IsLoadOnDemandEnabled { get { return (bool)GetValue(IsLoadOnDemandEnabledProperty); } set { SetValue(IsLoadOnDemandEnabledProperty, value); } }
        /// <summary>
        /// This stub only stores the value and nothing reads it, while in Telerik it shows check
        /// boxes or radio buttons on the items.
        /// </summary>
        public bool IsOptionElementsEnabled { get { return (bool)GetValue(IsOptionElementsEnabledProperty); } set { SetValue(IsOptionElementsEnabledProperty, value); } }

        /// <summary>
        /// The separator is fixed to a backslash in this stub, while Telerik's RadTreeView has a
        /// settable PathSeparator property with a backslash as its default.
        /// </summary>
        private const string PathSeparator = "\\";

        /// <summary>The container of the selected item.</summary>
        public RadTreeViewItem SelectedContainer { get; internal set; }

        /// <summary>The tree's scroll viewer.</summary>
        public ScrollViewer ScrollViewer { get { return ParentOfTypeExtensions.ChildOfType<ScrollViewer>(this); } }

        public event EventHandler<RadRoutedEventArgs> LoadOnDemand
        {
            add { AddHandler(LoadOnDemandEvent, value); }
            remove { RemoveHandler(LoadOnDemandEvent, value); }
        }

        public event EventHandler<RadRoutedEventArgs> Selected
        {
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared;

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>The item container at the path of item texts, expanding the items on the way; null when there is none.</summary>
        public RadTreeViewItem GetItemByPath(string path)
        {
            ItemsControl parent = this;
            RadTreeViewItem found = null;
            foreach (string part in path.Split(new[] { PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                parent.UpdateLayout();
                found = null;
                foreach (object item in parent.Items)
                {
                    var container = parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem;
                    if (container != null && string.Equals(TextOf(container, item), part, StringComparison.OrdinalIgnoreCase))
                    {
                        found = container;
                        break;
                    }
                }
                if (found == null)
                    return null;
                found.IsExpanded = true;
                parent = found;
            }
            return found;
        }

        /// <summary>Expands the items on the path and brings the last into view.</summary>
        public void BringPathIntoView(string path)
        {
            GetItemByPath(path)?.BringIntoView();
        }

        private static string TextOf(RadTreeViewItem container, object item)
        {
            string text = TextSearch.GetText(container);
            return string.IsNullOrEmpty(text) ? Convert.ToString(container.Header ?? item) : text;
        }

        internal void OnItemPrepared(RadTreeViewItem item)
        {
            ItemPrepared?.Invoke(this, new RadTreeViewItemPreparedEventArgs(item));
        }

        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }

        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadTreeViewItem; }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            OnItemPrepared((RadTreeViewItem)element);
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                e.OldValue == null ? new object[0] : new[] { e.OldValue }, e.NewValue == null ? new object[0] : new[] { e.NewValue }));
        }
    }

    /// <summary>Tree view item with a check state and load-on-demand.</summary>
    public class RadTreeViewItem : TreeViewItem
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(RadTreeViewItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsLoadOnDemandEnabledProperty =
            DependencyProperty.Register(nameof(IsLoadOnDemandEnabled), typeof(bool), typeof(RadTreeViewItem), new PropertyMetadata(true));

        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        public bool IsLoadOnDemandEnabled { get { return (bool)GetValue(IsLoadOnDemandEnabledProperty); } set { SetValue(IsLoadOnDemandEnabledProperty, value); } }

        /// <summary>True while any part of the item is inside the tree's visible area.</summary>
        public bool IsInViewport
        {
            get
            {
                RadTreeView tree = ParentTreeView;
                ScrollViewer viewer = tree?.ScrollViewer;
                if (viewer == null || !IsVisible)
                    return false;
                Rect bounds = TransformToAncestor(viewer).TransformBounds(new Rect(RenderSize));
                return bounds.IntersectsWith(new Rect(viewer.RenderSize));
            }
        }

        /// <summary>The data item this container shows.</summary>
        public object Item
        {
            get
            {
                ItemsControl owner = ItemsControlFromItemContainer(this);
                object item = owner?.ItemContainerGenerator.ItemFromContainer(this);
                return item == null || item == DependencyProperty.UnsetValue ? DataContext : item;
            }
        }

        private RadTreeView ParentTreeView { get { return this.ParentOfType<RadTreeView>(); } }

        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }

        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadTreeViewItem; }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ParentTreeView?.OnItemPrepared((RadTreeViewItem)element);
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            RadTreeView tree = ParentTreeView;
            if (tree != null && tree.IsLoadOnDemandEnabled && IsLoadOnDemandEnabled && !HasItems)
                RaiseEvent(new RadRoutedEventArgs(RadTreeView.LoadOnDemandEvent, this));
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            RadTreeView tree = ParentTreeView;
            if (tree != null)
                tree.SelectedContainer = this;
            RaiseEvent(new RadRoutedEventArgs(RadTreeView.SelectedEvent, this));
        }
    }

    /// <summary>Context menu attached with RadContextMenu.ContextMenu; GetClickedElement finds what was right-clicked.</summary>
    public class RadContextMenu : ContextMenu
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        private DependencyObject m_Clicked;

        public static RadContextMenu GetContextMenu(DependencyObject element) { return (RadContextMenu)element.GetValue(ContextMenuProperty); }
        public static void SetContextMenu(DependencyObject element, RadContextMenu value) { element.SetValue(ContextMenuProperty, value); }

        /// <summary>The element of type T at or above the one right-clicked to open the menu, or null.</summary>
        public T GetClickedElement<T>() where T : DependencyObject
        {
            return m_Clicked as T ?? m_Clicked?.ParentOfType<T>();
        }

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as FrameworkElement;
            if (element == null)
                return;
            element.ContextMenu = (ContextMenu)e.NewValue;
            element.PreviewMouseRightButtonDown -= Element_PreviewMouseRightButtonDown;
            if (e.NewValue != null)
                element.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
        }

        private static void Element_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            GetContextMenu((DependencyObject)sender).m_Clicked = e.OriginalSource as DependencyObject;
        }
    }
}
