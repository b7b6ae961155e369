/*
 * Builds a WPF breadcrumb bar for browsing cloud folders and turns its user actions into events
 * for the host. The root crumb is headed with the provider's name and lists the given root
 * folders. Deeper crumbs are filled on demand from each Folder's GetSubFolders. A path change
 * picked by the user raises SelectedPathChanged, while the refresh, back and forward buttons raise
 * their own events. Setting Path from code detaches the PathChanged handler for the duration, so
 * programmatic navigation does not raise SelectedPathChanged.
 */
using CloudDrive.Sync;
using Folders;
using Configuration2;
using Odyssey.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ExplorerEvents;
using StatusEvents;

namespace BreadcrumbNavigation
{
	internal class PathNavigator
	{
		public void NavigateTo(string path)
		{
			this.breadcrumbBar.Path = path;
		}

		/// <summary>
		/// roots must hold at least one folder, because roots[0] becomes the root crumb's Tag.
		/// FindResource must resolve IMG_ARROWRIGHT and IMG_ARROWLEFT to Viewbox instances, or the
		/// later SetForwardEnabled and SetBackEnabled calls fail on a null icon.
		/// </summary>
		public PathNavigator(List<Folder> roots, string initialPath, CloudFileService UCFolderBrowser)
		{
			this.fileService = UCFolderBrowser;
			// Each crumb is drawn as a horizontal StackPanel holding a TextBlock bound once to the
			// Folder's Name. The template is sealed before the bar receives it.
			DataTemplate dataTemplate = new DataTemplate
			{
				DataType = typeof(Folder)
			};
			FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(StackPanel));
			frameworkElementFactory.Name = "myComboFactory";
			frameworkElementFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			FrameworkElementFactory frameworkElementFactory2 = new FrameworkElementFactory(typeof(TextBlock));
			frameworkElementFactory2.SetBinding(TextBlock.TextProperty, new Binding("Name")
			{
				Mode = BindingMode.OneTime
			});
			frameworkElementFactory.AppendChild(frameworkElementFactory2);
			dataTemplate.VisualTree = frameworkElementFactory;
			dataTemplate.Seal();
			BreadcrumbItem breadcrumbItem = new BreadcrumbItem();
			this.breadcrumbBar = new BreadcrumbBar();
			// The root crumb shows the provider name rather than a folder name. Its Tag, and not
			// Data, carries the Folder that the handlers below read back.
			breadcrumbItem.Header = this.fileService.Provider.Name;
			breadcrumbItem.Tag = roots[0];
			for (int i = 0; i < roots.Count; i++)
			{
				breadcrumbItem.Items.Add(roots[i]);
			}
			this.breadcrumbBar.Root = breadcrumbItem;
			this.breadcrumbBar.TraceBinding = new Binding("Name");
			// All handlers are attached before Path is assigned, so they are in place for any
			// events the bar raises while it resolves initialPath.
			this.breadcrumbBar.PopulateItems += new BreadcrumbItemEventHandler(this.OnPopulateItems);
			this.breadcrumbBar.BreadcrumbItemDropDownOpened += new BreadcrumbItemEventHandler(this.OnDropDownOpened);
			this.breadcrumbBar.PathChanged += new RoutedPropertyChangedEventHandler<string>(this.OnPathChanged);
			this.breadcrumbBar.ApplyProperties += new ApplyPropertiesEventHandler(this.OnApplyProperties);
			this.breadcrumbBar.BreadcrumbItemTemplate = dataTemplate;
			this.breadcrumbBar.Path = initialPath;
			this.breadcrumbBar.SeparatorString = "/";
			object obj = this.breadcrumbBar.FindResource("IMG_REFRESH");
			Button button = new Button();
			button.Content = obj;
			button.Name = "Button";
			button.Click += new RoutedEventHandler(this.OnRefreshClick);
			this.bookmarkImage = new Image
			{
				Stretch = Stretch.None
			};
			this.bookmarkedImage = new Image
			{
				Stretch = Stretch.None
			};
			this.bookmarkButton = new Button();
			this.bookmarkButton.Content = this.bookmarkImage;
			this.bookmarkButton.Name = "Button";
			this.bookmarkButton.ToolTip = Localizer.GetInstance()["ADDTOBOOKMARKS"];
			this.bookmarkButton.Click += new RoutedEventHandler(this.OnBookmarkClick);
			this.forwardIcon = (this.breadcrumbBar.FindResource("IMG_ARROWRIGHT") as Viewbox);
			this.forwardButton = new Button();
			this.forwardButton.Content = this.forwardIcon;
			this.forwardButton.Click += new RoutedEventHandler(this.OnForwardClick);
			this.backIcon = (this.breadcrumbBar.FindResource("IMG_ARROWLEFT") as Viewbox);
			this.backButton = new Button();
			this.backButton.Content = this.backIcon;
			this.backButton.Click += new RoutedEventHandler(this.OnBackClick);
			// Both history buttons start disabled, with their icons dimmed to 0.3 opacity.
			this.SetForwardEnabled(false);
			this.SetBackEnabled(false);
			// Bookmark and refresh go into Buttons, while back and forward go into ButtonsBefore.
			// Within each group they appear in the order they are added.
			this.breadcrumbBar.Buttons.Add(this.bookmarkButton);
			this.breadcrumbBar.Buttons.Add(button);
			this.breadcrumbBar.ButtonsBefore.Add(this.backButton);
			this.breadcrumbBar.ButtonsBefore.Add(this.forwardButton);
		}

		private void OnBookmarkClick(object sender, RoutedEventArgs e)
		{
		}

		private void OnApplyProperties(object sender, ApplyPropertiesEventArgs e)
		{
			if (e.Image == null)
			{
				e.Image = this.defaultImage;
			}
		}

		private void OnRefreshClick(object sender, RoutedEventArgs e)
		{
			this.StartProgressAnimation();
			if (this.RefreshRequested != null)
			{
				this.RefreshRequested();
			}
		}

		/// <summary>
		/// When a drop-down opens, the crumb is rebuilt only if its item count differs from the
		/// folder's current subfolder count. Matching counts keep the existing list as it is.
		/// </summary>
		private void OnDropDownOpened(object sender, BreadcrumbItemEventArgs e)
		{
			BreadcrumbItem item = e.Item;
			Folder folder = (Folder)((item.Tag != null) ? item.Tag : item.Data);
			if (folder.GetSubFolders() != null && folder.GetSubFolders().Count != item.Items.Count)
			{
				item.Items.Clear();
				this.OnPopulateItems(sender, e);
			}
		}

		private void OnPathChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
		{
			if (this.breadcrumbBar.SelectedBreadcrumb == null)
			{
				return;
			}
			// Tag takes precedence over Data. The root crumb carries its Folder in Tag, and the
			// other crumbs carry theirs in Data.
			Folder obj = (Folder)((this.breadcrumbBar.SelectedBreadcrumb.Tag != null) ? this.breadcrumbBar.SelectedBreadcrumb.Tag : this.breadcrumbBar.SelectedBreadcrumb.Data);
			if (this.SelectedPathChanged != null)
			{
				this.SelectedPathChanged(obj, null, true);
			}
			this.UpdateState();
		}

		/// <summary>
		/// The root crumb is marked handled without change, because its items come from the
		/// constructor and the Path setter. An unloaded folder with no subfolder list returns
		/// unhandled.
		/// </summary>
		private void OnPopulateItems(object sender, BreadcrumbItemEventArgs e)
		{
			BreadcrumbItem item = e.Item;
			if (item.IsRoot)
			{
				e.Handled = true;
				return;
			}
			Folder folder = (Folder)((item.Tag != null) ? item.Tag : item.Data);
			if (folder.GetSubFolders() == null && !folder.IsLoaded())
			{
				return;
			}
			try
			{
				// The subfolders are copied into a new list before Clear. If GetSubFolders is
				// null, the List constructor throws before Clear runs, and the empty catch leaves
				// the existing items in place.
				List<Folder> list = new List<Folder>(folder.GetSubFolders());
				item.Items.Clear();
				foreach (Folder item2 in list)
				{
					item.Items.Add(item2);
				}
			}
			catch
			{
			}
			e.Handled = true;
		}

		public void StartProgressAnimation()
		{
			// Animates ProgressValue to 100 over 2.5 seconds, decelerating through the last 80% of
			// that time. SnapshotAndReplace restarts from the current value if an animation is
			// already running.
			DoubleAnimation animation = new DoubleAnimation(100.0, new Duration(new TimeSpan(0, 0, 0, 0, 2500)))
			{
				DecelerationRatio = 0.8
			};
			this.breadcrumbBar.BeginAnimation(BreadcrumbBar.ProgressValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
		}

		public void StopProgressAnimation()
		{
			// Passing null removes the animation, so ProgressValue returns to its base value.
			this.breadcrumbBar.BeginAnimation(BreadcrumbBar.ProgressValueProperty, null);
		}

		private void UpdateState()
		{
		}

		private void OnForwardClick(object sender, RoutedEventArgs e)
		{
			if (this.ForwardRequested != null)
			{
				this.ForwardRequested();
			}
		}

		private void OnBackClick(object sender, RoutedEventArgs e)
		{
			if (this.BackRequested != null)
			{
				this.BackRequested();
			}
		}

		public string Path
		{
			get
			{
				return this.breadcrumbBar.Path;
			}
			set
			{
				// PathChanged is detached so that setting the path from code does not raise
				// SelectedPathChanged. If the displayed path does not match the requested one, the
				// root crumb's items are reloaded from the provider's children, skipping
				// duplicates, and the path is assigned a second time.
				this.breadcrumbBar.PathChanged -= new RoutedPropertyChangedEventHandler<string>(this.OnPathChanged);
				this.breadcrumbBar.Path = value;
				if (this.breadcrumbBar.GetDisplayPath() != this.breadcrumbBar.Path)
				{
					this.breadcrumbBar.RootItem.Items.Clear();
					for (int i = 0; i < this.fileService.Provider.GetChildren().Count; i++)
					{
						if (!this.breadcrumbBar.RootItem.Items.Contains(this.fileService.Provider.GetChildren()[i]))
						{
							this.breadcrumbBar.RootItem.Items.Add(this.fileService.Provider.GetChildren()[i]);
						}
					}
					this.breadcrumbBar.Path = value;
				}
				this.UpdateState();
				this.breadcrumbBar.PathChanged += new RoutedPropertyChangedEventHandler<string>(this.OnPathChanged);
			}
		}

		public bool IsForwardEnabled()
		{
			return this.forwardButton.IsEnabled;
		}

		public void SetForwardEnabled(bool value)
		{
			this.forwardButton.IsEnabled = value;
			// The dimmed opacity is the only visual cue of the disabled state shown here.
			this.forwardIcon.Opacity = (value ? 1.0 : 0.3);
		}

		public bool IsBackEnabled()
		{
			return this.backButton.IsEnabled;
		}

		public void SetBackEnabled(bool value)
		{
			this.backButton.IsEnabled = value;
			this.backIcon.Opacity = (value ? 1.0 : 0.3);
		}

		public event ChildStatusHandler SelectedPathChanged;

		public event ExplorerRefreshHandler RefreshRequested;

		public event ExplorerRefreshHandler BackRequested;

		public event ExplorerRefreshHandler ForwardRequested;

		public BreadcrumbBar GetBreadcrumbBar()
		{
			return this.breadcrumbBar;
		}

		private BreadcrumbBar breadcrumbBar;

		private Button forwardButton;

		private Button backButton;

		private Button bookmarkButton;

		private Image bookmarkImage;

		private Image bookmarkedImage;

		private Viewbox backIcon;

		private Viewbox forwardIcon;

		private ImageSource defaultImage;

		private CloudFileService fileService;
	}
}
