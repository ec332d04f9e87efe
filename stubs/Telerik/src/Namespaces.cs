// Stand-in for Telerik UI for WPF: the namespaces this project's files import with using directives
// but take nothing from, each given one internal placeholder so that the directive resolves.
namespace Telerik.Windows.Themes { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.ChromelessWindow { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.Navigation { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.TabControl { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.DragDrop { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.Data.DragDrop { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.Input { internal static class NamespacePlaceholder { } }
namespace TelerikBase { internal static class NamespacePlaceholder { } }
