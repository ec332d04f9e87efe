// Stand-in for Telerik UI for WPF: the grid view, its columns, rows and cells, its event arguments and
// its export, on WPF's DataGrid, with only the members this project's code and XAML use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>A grid row.</summary>
    public class GridViewRow : DataGridRow { }

    /// <summary>The element that holds one cell's value.</summary>
    public class GridViewCell : ContentControl { }

    /// <summary>Arguments of RadGridView.AddingNewDataItem: NewObject is the item to insert.</summary>
    public class GridViewAddingNewEventArgs : EventArgs
    {
        public object NewObject { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Export formats.</summary>
    public enum ExportFormat { Csv, Html, ExcelML }

    /// <summary>The parts of the grid an export writes.</summary>
    public enum ExportElement { HeaderCell, Cell }

    /// <summary>Options of RadGridView.Export.</summary>
    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }
        public bool ShowColumnHeaders { get; set; } = true;
        public bool ShowColumnFooters { get; set; }
        public bool ShowGroupFooters { get; set; }
    }

    /// <summary>Arguments of RadGridView.ElementExporting: Value may be replaced before it is written.</summary>
    public class GridViewElementExportingEventArgs : EventArgs
    {
        public ExportElement Element { get; internal set; }
        public object Value { get; set; }
    }

    /// <summary>Arguments of RadGridView.Deleted.</summary>
    public class GridViewDeletedEventArgs : EventArgs
    {
        public GridViewDeletedEventArgs(IEnumerable items) { Items = items; }

        public IEnumerable Items { get; }
    }

    /// <summary>Arguments of RadGridView.RowEditEnded.</summary>
    public class GridViewRowEditEndedEventArgs : EventArgs { }

    /// <summary>A grid column, found by UniqueName in RadGridView.Columns.</summary>
    public abstract class GridViewColumn : DataGridColumn
    {
        public static readonly DependencyProperty UniqueNameProperty =
            DependencyProperty.Register(nameof(UniqueName), typeof(string), typeof(GridViewColumn), new PropertyMetadata(null));
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(GridViewColumn),
            new PropertyMetadata(true, (d, e) => ((GridViewColumn)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public string UniqueName { get { return (string)GetValue(UniqueNameProperty); } set { SetValue(UniqueNameProperty, value); } }
        public bool IsVisible { get { return (bool)GetValue(IsVisibleProperty); } set { SetValue(IsVisibleProperty, value); } }
    }

    /// <summary>A column bound to a member of the row item through DataMemberBinding.</summary>
    public abstract class GridViewBoundColumnBase : GridViewColumn
    {
        /// <summary>The binding of the cell value to the row item.</summary>
        public BindingBase DataMemberBinding { get; set; }

        /// <summary>A binding to the row item that makes the cell read-only when true.</summary>
        public BindingBase IsReadOnlyBinding { get; set; }

        /// <summary>The element shown in a cell, its value bound to the row item.</summary>
        protected abstract FrameworkElement CreateValueElement(bool editing);

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) { return Wrap(CreateValueElement(false)); }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) { return Wrap(CreateValueElement(true)); }

        private FrameworkElement Wrap(FrameworkElement element)
        {
            // A true value only disables the cell's element, so the cell can still enter edit
            // mode; Telerik's grid keeps a cell whose IsReadOnlyBinding is true out of edit mode.
            if (IsReadOnlyBinding != null)
                element.SetBinding(UIElement.IsEnabledProperty, new Binding { Path = ((Binding)IsReadOnlyBinding).Path, Converter = NotConverter.Instance });
            return new GridViewCell { Content = element };
        }

        private sealed class NotConverter : IValueConverter
        {
            public static readonly NotConverter Instance = new NotConverter();
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { return !(value is bool b && b); }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { return !(value is bool b && b); }
        }
    }

    /// <summary>A text column.</summary>
    public class GridViewDataColumn : GridViewBoundColumnBase
    {
        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment), typeof(GridViewDataColumn), new PropertyMetadata(TextAlignment.Left));

        public TextAlignment TextAlignment { get { return (TextAlignment)GetValue(TextAlignmentProperty); } set { SetValue(TextAlignmentProperty, value); } }

        protected override FrameworkElement CreateValueElement(bool editing)
        {
            FrameworkElement element = editing ? new TextBox { TextAlignment = TextAlignment } : (FrameworkElement)new TextBlock { TextAlignment = TextAlignment };
            if (DataMemberBinding != null)
                element.SetBinding(editing ? TextBox.TextProperty : TextBlock.TextProperty, DataMemberBinding);
            return element;
        }
    }

    /// <summary>A check box column.</summary>
    public class GridViewCheckBoxColumn : GridViewBoundColumnBase
    {
        /// <summary>
        /// AutoSelectOnEdit is stored but never read in this stub, and a check box only takes
        /// clicks while editing or with EditTriggers set to CellClick; in Telerik's grid,
        /// AutoSelectOnEdit makes the click that starts the edit also toggle the box.
        /// </summary>
        public static readonly DependencyProperty AutoSelectOnEditProperty =
            DependencyProperty.Register(nameof(AutoSelectOnEdit), typeof(bool), typeof(GridViewCheckBoxColumn), new PropertyMetadata(false));
        public static readonly DependencyProperty EditTriggersProperty =
            DependencyProperty.Register(nameof(EditTriggers), typeof(GridViewEditTriggers), typeof(GridViewCheckBoxColumn), new PropertyMetadata(GridViewEditTriggers.Default));

        public bool AutoSelectOnEdit { get { return (bool)GetValue(AutoSelectOnEditProperty); } set { SetValue(AutoSelectOnEditProperty, value); } }
        public GridViewEditTriggers EditTriggers { get { return (GridViewEditTriggers)GetValue(EditTriggersProperty); } set { SetValue(EditTriggersProperty, value); } }

        protected override FrameworkElement CreateValueElement(bool editing)
        {
            var box = new CheckBox { IsHitTestVisible = editing || EditTriggers == GridViewEditTriggers.CellClick };
            if (DataMemberBinding != null)
                box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, DataMemberBinding);
            return box;
        }
    }

    /// <summary>A combo box column: the cell's selected value is bound through DataMemberBinding, its choices through ItemsSourceBinding.</summary>
    public class GridViewComboBoxColumn : GridViewBoundColumnBase
    {
        /// <summary>The binding of the cell's choices to the row item.</summary>
        public BindingBase ItemsSourceBinding { get; set; }
        public string DisplayMemberPath { get; set; }
        public string SelectedValueMemberPath { get; set; }

        protected override FrameworkElement CreateValueElement(bool editing)
        {
            var combo = new ComboBox { DisplayMemberPath = DisplayMemberPath, SelectedValuePath = SelectedValueMemberPath, IsHitTestVisible = editing };
            if (ItemsSourceBinding != null)
                combo.SetBinding(ItemsControl.ItemsSourceProperty, ItemsSourceBinding);
            if (DataMemberBinding != null)
                combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, DataMemberBinding);
            return combo;
        }
    }

    /// <summary>What starts a cell edit.</summary>
    [Flags]
    public enum GridViewEditTriggers { None = 0, CellClick = 1, Default = 2 }

    /// <summary>The grid's columns, also found by UniqueName.</summary>
    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        private readonly ObservableCollection<DataGridColumn> m_GridColumns;
        private bool m_Copying;

        internal GridViewColumnCollection(ObservableCollection<DataGridColumn> gridColumns)
        {
            m_GridColumns = gridColumns;
            // The columns the grid generates or drops itself (AutoGenerateColumns) are in this collection too, as in Telerik's grid.
            m_GridColumns.CollectionChanged += (s, e) => Copy(() =>
            {
                Clear();
                foreach (GridViewColumn column in m_GridColumns.OfType<GridViewColumn>())
                    Add(column);
            });
        }

        /// <summary>The column with this UniqueName, or null.</summary>
        public GridViewColumn this[string uniqueName] { get { return this.FirstOrDefault(c => c.UniqueName == uniqueName); } }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            Copy(() =>
            {
                m_GridColumns.Clear();
                foreach (GridViewColumn column in this)
                    m_GridColumns.Add(column);
            });
        }

        /// <summary>Copies one collection into the other, not back again.</summary>
        private void Copy(Action copy)
        {
            if (m_Copying)
                return;
            m_Copying = true;
            try
            {
                copy();
            }
            finally
            {
                m_Copying = false;
            }
        }
    }

    /// <summary>
    /// Grid view: a DataGrid with Telerik's column collection, filter descriptors, insert row,
    /// delete/edit/insert events and export to CSV, HTML or ExcelML.
    /// </summary>
    public class RadGridView : DataGrid
    {
        public static readonly DependencyProperty ShowGroupPanelProperty =
            DependencyProperty.Register(nameof(ShowGroupPanel), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));
        /// <summary>
        /// ShowInsertRow and ShowGroupPanel have no effect in this stub: there is no group panel,
        /// and the only new-item row is DataGrid's placeholder, which CanUserInsertRows turns on
        /// through CanUserAddRows; Telerik's grid shows its insert row when ShowInsertRow is true.
        /// </summary>
        public static readonly DependencyProperty ShowInsertRowProperty =
            DependencyProperty.Register(nameof(ShowInsertRow), typeof(bool), typeof(RadGridView), new PropertyMetadata(false));
        public static readonly DependencyProperty CanUserInsertRowsProperty = DependencyProperty.Register(nameof(CanUserInsertRows), typeof(bool), typeof(RadGridView),
            new PropertyMetadata(false, (d, e) => ((RadGridView)d).CanUserAddRows = (bool)e.NewValue));
        public static readonly DependencyProperty RowIndicatorVisibilityProperty = DependencyProperty.Register(nameof(RowIndicatorVisibility), typeof(Visibility), typeof(RadGridView),
            new PropertyMetadata(Visibility.Visible, (d, e) => ((RadGridView)d).HeadersVisibility = (Visibility)e.NewValue == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column));

        public RadGridView()
        {
            Columns = new GridViewColumnCollection(base.Columns);
            FilterDescriptors = new ObservableCollection<FilterDescriptor>();
            // The filter is rebuilt only when descriptors are added, removed or replaced; changing
            // a descriptor's Value or Operator in place does not refilter here, unlike Telerik's
            // grid, whose descriptors notify their changes.
            FilterDescriptors.CollectionChanged += (s, e) => Items.Filter = FilterDescriptors.Count == 0 ? null : (Predicate<object>)(item => FilterDescriptors.All(f => f.Matches(item)));
        }

        /// <summary>The grid's columns.</summary>
        public new GridViewColumnCollection Columns { get; }

        /// <summary>The filters every shown item passes.</summary>
        public ObservableCollection<FilterDescriptor> FilterDescriptors { get; }

        public bool ShowGroupPanel { get { return (bool)GetValue(ShowGroupPanelProperty); } set { SetValue(ShowGroupPanelProperty, value); } }
        public bool ShowInsertRow { get { return (bool)GetValue(ShowInsertRowProperty); } set { SetValue(ShowInsertRowProperty, value); } }
        public bool CanUserInsertRows { get { return (bool)GetValue(CanUserInsertRowsProperty); } set { SetValue(CanUserInsertRowsProperty, value); } }
        public Visibility RowIndicatorVisibility { get { return (Visibility)GetValue(RowIndicatorVisibilityProperty); } set { SetValue(RowIndicatorVisibilityProperty, value); } }

        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;
        public event EventHandler<GridViewDeletedEventArgs> Deleted;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<GridViewElementExportingEventArgs> ElementExporting;

        /// <summary>Starts a new row: AddingNewDataItem gives the item, which is added to the items source and edited.</summary>
        public void BeginInsert()
        {
            var args = new GridViewAddingNewEventArgs();
            AddingNewDataItem?.Invoke(this, args);
            // Nothing is inserted unless a handler sets NewObject and ItemsSource is an IList;
            // Telerik's grid creates the new item itself when no handler supplies one.
            if (args.NewObject == null || !(ItemsSource is IList list))
                return;
            list.Add(args.NewObject);
            SelectedItem = args.NewObject;
            ScrollIntoView(args.NewObject);
            BeginEdit();
        }

        /// <summary>Writes the shown rows of the visible columns to the stream in the format the options name.</summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            // The footer options are never read, so column and group footers are not exported, and
            // ElementExporting is raised only for header cells and cells; Telerik's export also
            // writes footers when asked and raises the event for rows, the table and the other
            // parts.
            List<GridViewColumn> columns = Columns.Where(c => c.IsVisible).ToList();
            var rows = new List<List<string>>();
            if (options.ShowColumnHeaders)
                rows.Add(columns.Select(c => ExportValue(ExportElement.HeaderCell, c.Header)).ToList());
            foreach (object item in Items)
                if (item != CollectionView.NewItemPlaceholder)
                    rows.Add(columns.Select(c => ExportValue(ExportElement.Cell, CellValue(c, item))).ToList());

            var text = new StringBuilder();
            switch (options.Format)
            {
                case ExportFormat.Csv:
                    foreach (List<string> row in rows)
                        text.AppendLine(string.Join(",", row.Select(v => "\"" + v.Replace("\"", "\"\"") + "\"")));
                    break;
                case ExportFormat.Html:
                    text.Append("<table>");
                    foreach (List<string> row in rows)
                        text.Append("<tr>").Append(string.Concat(row.Select(v => "<td>" + WebUtility.HtmlEncode(v) + "</td>"))).Append("</tr>");
                    text.Append("</table>");
                    break;
                default:
                    text.Append("<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Sheet1\"><Table>");
                    foreach (List<string> row in rows)
                        text.Append("<Row>").Append(string.Concat(row.Select(v => "<Cell><Data ss:Type=\"String\">" + WebUtility.HtmlEncode(v) + "</Data></Cell>"))).Append("</Row>");
                    text.Append("</Table></Worksheet></Workbook>");
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private string ExportValue(ExportElement element, object value)
        {
            var args = new GridViewElementExportingEventArgs { Element = element, Value = value };
            ElementExporting?.Invoke(this, args);
            return Convert.ToString(args.Value);
        }

        private static object CellValue(GridViewColumn column, object item)
        {
            var binding = (column as GridViewBoundColumnBase)?.DataMemberBinding as Binding;
            if (binding == null)
                return null;
            var probe = new TextBlock { DataContext = item };
            probe.SetBinding(TextBlock.TagProperty, new Binding { Path = binding.Path, Converter = binding.Converter, StringFormat = binding.StringFormat });
            return probe.Tag;
        }

        protected override DependencyObject GetContainerForItemOverride() { return new GridViewRow(); }

        /// <summary>A generated column is a data column bound to its property, as Telerik's are.</summary>
        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column = new GridViewDataColumn
            {
                Header = e.Column.Header,
                UniqueName = e.PropertyName,
                DataMemberBinding = new Binding(e.PropertyName),
                IsReadOnly = e.Column.IsReadOnly,
                SortMemberPath = e.PropertyName
            };
            base.OnAutoGeneratingColumn(e);
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            // Raised later through the dispatcher with empty arguments; Telerik's RowEditEnded
            // arguments carry the row, its data and the edit action.
            if (!e.Cancel)
                Dispatcher.BeginInvoke(new Action(() => RowEditEnded?.Invoke(this, new GridViewRowEditEndedEventArgs())));
        }

        protected override void OnExecutedDelete(System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var items = SelectedItems.Cast<object>().ToList();
            base.OnExecutedDelete(e);
            Deleted?.Invoke(this, new GridViewDeletedEventArgs(items));
        }
    }
}
