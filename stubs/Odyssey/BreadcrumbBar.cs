// Stand-in for Odyssey BreadcrumbBar (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Odyssey.Controls
{
    /// <summary>
    /// A path bar: Path ("a/b/c" with SeparatorString) is resolved step by step from the root's items, each
    /// step's trace (TraceBinding on its data) matching one segment. Each step shows as a button (click: go
    /// there) with a drop-down of its children; a click on the empty area edits the path as text.
    /// </summary>
    public class BreadcrumbBar : UserControl
    {
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register(
            nameof(ProgressValue), typeof(double), typeof(BreadcrumbBar), new PropertyMetadata(0.0));

        readonly StackPanel crumbs = new StackPanel { Orientation = Orientation.Horizontal };
        readonly TextBox editor = new TextBox { Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center };
        readonly List<BreadcrumbItem> chain = new List<BreadcrumbItem>();
        object root;
        string path, separator = "\\";
        BindingBase traceBinding;

        public BreadcrumbBar()
        {
            var progress = new ProgressBar { Maximum = 100, Opacity = 0.3, BorderThickness = new Thickness(0), Background = null };
            progress.SetBinding(RangeBase.ValueProperty, new Binding(nameof(ProgressValue)) { Source = this });
            var middle = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            middle.Children.Add(progress);
            middle.Children.Add(crumbs);
            middle.Children.Add(editor);
            middle.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource == middle || e.OriginalSource == crumbs) BeginEdit(); };
            editor.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { EndEdit(); Path = editor.Text; }
                else if (e.Key == Key.Escape) EndEdit();
            };
            editor.LostKeyboardFocus += (s, e) => EndEdit();
            var panel = new DockPanel();
            AddButtonRow(panel, ButtonsBefore, Dock.Left);
            AddButtonRow(panel, Buttons, Dock.Right);
            panel.Children.Add(middle);
            Content = panel;
        }

        static void AddButtonRow(DockPanel panel, ObservableCollection<object> buttons, Dock dock)
        {
            var row = new ItemsControl { ItemsSource = buttons, ItemsPanel = new ItemsPanelTemplate(HorizontalPanel()) };
            DockPanel.SetDock(row, dock);
            panel.Children.Add(row);
        }

        static FrameworkElementFactory HorizontalPanel()
        {
            var factory = new FrameworkElementFactory(typeof(StackPanel));
            factory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return factory;
        }

        public event BreadcrumbItemEventHandler PopulateItems;
        public event BreadcrumbItemEventHandler BreadcrumbItemDropDownOpened;
        public event RoutedPropertyChangedEventHandler<string> PathChanged;
        public event ApplyPropertiesEventHandler ApplyProperties;

        public double ProgressValue
        {
            get => (double)GetValue(ProgressValueProperty);
            set => SetValue(ProgressValueProperty, value);
        }

        /// <summary>Buttons shown right of the path, and left of it.</summary>
        public ObservableCollection<object> Buttons { get; } = new ObservableCollection<object>();
        public ObservableCollection<object> ButtonsBefore { get; } = new ObservableCollection<object>();

        /// <summary>Template of the data objects in the steps and their drop-downs.</summary>
        public DataTemplate BreadcrumbItemTemplate { get; set; }

        /// <summary>The root: a BreadcrumbItem, or a data object that gets one.</summary>
        public object Root
        {
            get => root;
            set { root = value; RootItem = value as BreadcrumbItem ?? new BreadcrumbItem { Data = value, Header = value }; Resolve(); }
        }

        public BreadcrumbItem RootItem { get; private set; }

        /// <summary>Gives the trace (path segment) of a data object.</summary>
        public BindingBase TraceBinding
        {
            get => traceBinding;
            set { traceBinding = value; Resolve(); }
        }

        public string SeparatorString
        {
            get => separator;
            set { separator = string.IsNullOrEmpty(value) ? "\\" : value; Resolve(); }
        }

        /// <summary>The last step that the path resolved to.</summary>
        public BreadcrumbItem SelectedBreadcrumb => chain.LastOrDefault();

        public string Path
        {
            get => path;
            set
            {
                var old = path;
                path = value;
                Resolve();
                if (old != value) PathChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<string>(old, value));
            }
        }

        /// <summary>The part of Path that resolved to steps (equal to Path when all of it did).</summary>
        public string GetDisplayPath() => SelectedBreadcrumb?.Path ?? "";

        string TraceOf(object data)
        {
            if (data is BreadcrumbItem item) return (item.Trace ?? item.Header)?.ToString() ?? "";
            if (traceBinding == null || data == null) return data?.ToString() ?? "";
            var probe = new FrameworkElement { DataContext = data };
            probe.SetBinding(TagProperty, traceBinding);
            return probe.Tag?.ToString() ?? "";
        }

        string Join(string head, string trace) => head.Length == 0 || head.EndsWith(separator) ? head + trace : head + separator + trace;

        void Resolve()
        {
            chain.Clear();
            if (RootItem != null)
            {
                var segments = (path ?? "").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                string lead = path != null && path.StartsWith(separator) ? separator : "";
                int i = 0;
                string rootTrace = TraceOf(RootItem);
                bool rootNamed = segments.Length > 0 && rootTrace.Length > 0 && string.Equals(segments[0], rootTrace, StringComparison.OrdinalIgnoreCase);
                if (rootNamed) i = 1;
                RootItem.Path = rootNamed ? lead + segments[0] : lead;
                chain.Add(RootItem);
                Populate(RootItem);
                for (; i < segments.Length; i++)
                {
                    var parent = chain[chain.Count - 1];
                    var data = parent.Items.FirstOrDefault(d => string.Equals(TraceOf(d), segments[i], StringComparison.OrdinalIgnoreCase));
                    if (data == null) break;
                    chain.Add(CreateStep(data, parent, segments[i]));
                }
            }
            ShowCrumbs();
        }

        BreadcrumbItem CreateStep(object data, BreadcrumbItem parent, string segment)
        {
            var item = data as BreadcrumbItem ?? new BreadcrumbItem { Data = data, Header = segment };
            item.ParentBreadcrumb = parent;
            item.Path = Join(parent.Path, segment);
            var args = new ApplyPropertiesEventArgs(data, item, segment);
            ApplyProperties?.Invoke(this, args);
            item.Image = args.Image;
            item.Trace = args.Trace;
            Populate(item);
            return item;
        }

        void Populate(BreadcrumbItem item) => PopulateItems?.Invoke(this, new BreadcrumbItemEventArgs(item));

        void ShowCrumbs()
        {
            crumbs.Children.Clear();
            foreach (var item in chain)
            {
                var step = new Button { Content = StepContent(item.IsRoot ? item.Header : item.Data, item), Padding = new Thickness(3, 0, 3, 0) };
                var target = item;
                step.Click += (s, e) => Path = target.Path;
                var arrow = new Button { Content = "\u203A", Padding = new Thickness(3, 0, 3, 0) };
                arrow.Click += (s, e) => OpenDropDown(target, arrow);
                crumbs.Children.Add(step);
                crumbs.Children.Add(arrow);
            }
        }

        object StepContent(object data, BreadcrumbItem item)
        {
            var presenter = new ContentPresenter { Content = data, VerticalAlignment = VerticalAlignment.Center };
            if (data != null && !(data is string)) presenter.ContentTemplate = BreadcrumbItemTemplate;
            if (item?.Image == null) return presenter;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Image { Source = item.Image, Margin = new Thickness(0, 0, 3, 0) });
            content.Children.Add(presenter);
            return content;
        }

        void OpenDropDown(BreadcrumbItem item, Button anchor)
        {
            if (item.Items.Count == 0) Populate(item);
            BreadcrumbItemDropDownOpened?.Invoke(this, new BreadcrumbItemEventArgs(item));
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            foreach (var child in item.Items.ToList())
            {
                var entry = new MenuItem { Header = StepContent(child, null) };
                var childPath = Join(item.Path, TraceOf(child));
                entry.Click += (s, e) => Path = childPath;
                menu.Items.Add(entry);
            }
            menu.IsOpen = menu.Items.Count > 0;
        }

        void BeginEdit()
        {
            editor.Text = path ?? "";
            crumbs.Visibility = Visibility.Hidden;
            editor.Visibility = Visibility.Visible;
            editor.Focus();
            editor.SelectAll();
        }

        void EndEdit()
        {
            editor.Visibility = Visibility.Collapsed;
            crumbs.Visibility = Visibility.Visible;
        }
    }
}
