// Stand-in for Odyssey BreadcrumbBar (not served by any registry): only the members CydeTro calls.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace Odyssey.Controls
{
    /// <summary>One step of a breadcrumb path: its data object and the child objects it offers.</summary>
    public class BreadcrumbItem
    {
        public object Header { get; set; }
        public object Tag { get; set; }
        /// <summary>The data object this step stands for (null for a root built by the caller).</summary>
        public object Data { get; set; }
        public ImageSource Image { get; set; }
        public object Trace { get; set; }
        /// <summary>The child data objects, filled by the caller (PopulateItems).</summary>
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
        public BreadcrumbItem ParentBreadcrumb { get; internal set; }
        public bool IsRoot => ParentBreadcrumb == null;
        /// <summary>The path text that leads to this step.</summary>
        internal string Path { get; set; }
    }

    public delegate void BreadcrumbItemEventHandler(object sender, BreadcrumbItemEventArgs e);

    public class BreadcrumbItemEventArgs : RoutedEventArgs
    {
        public BreadcrumbItemEventArgs(BreadcrumbItem item) { Item = item; }
        public BreadcrumbItem Item { get; }
    }

    public delegate void ApplyPropertiesEventHandler(object sender, ApplyPropertiesEventArgs e);

    /// <summary>Lets the caller set the image and trace of a step created for a data object.</summary>
    public class ApplyPropertiesEventArgs : RoutedEventArgs
    {
        public ApplyPropertiesEventArgs(object item, BreadcrumbItem breadcrumb, object trace)
        {
            Item = item;
            Breadcrumb = breadcrumb;
            Trace = trace;
        }

        public object Item { get; }
        public BreadcrumbItem Breadcrumb { get; }
        public ImageSource Image { get; set; }
        public object Trace { get; set; }
    }
}
