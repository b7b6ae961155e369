// The Properties windows of a file or folder (missing from the first commit): a page with the node's details, then the pages its GetTags() returns.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Actions;
using Configuration2;
using Core;
using FileSystem;
using Folders;
using IconCache;
using Shared.Helpers;

namespace FileProperties2
{
    internal class NodePropertiesForm : Form
    {
        // b: the name of the page to show first (a provider menu item's result), or null.
        protected NodePropertiesForm(StorageNode a, string b)
        {
            Text = a.Name + " - " + Localizer.GetInstance()["PROPERTIES"];
            Size = new Size(480, 520);
            StartPosition = FormStartPosition.CenterParent;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            ListView details = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };
            details.Columns.Add("", 140);
            details.Columns.Add("", 300);
            details.Items.Add(new ListViewItem(new[] { Localizer.GetInstance()["NAME"], a.Name }));
            details.Items.Add(new ListViewItem(new[] { Localizer.GetInstance()["TYPE"], ShellIconProvider.GetInstance().GetDisplayName(a is Folder ? ".FOLDER" : a.Name) }));
            if (a is FileEntry)
            {
                details.Items.Add(new ListViewItem(new[] { Localizer.GetInstance()["SIZE"], CommonHelpers.FormatByteSize(a.Size) }));
            }
            if (a.GetModifiedAt() != DateTime.MinValue)
            {
                details.Items.Add(new ListViewItem(new[] { Localizer.GetInstance()["DATE"], a.GetModifiedAt().ToLocalTime().ToString() }));
            }
            details.Items.Add(new ListViewItem(new[] { Localizer.GetInstance()["FOLDER"], a.GetParentFolder()?.GetDisplayPath() ?? "" }));
            if (!string.IsNullOrEmpty(a.GetDescription()))
            {
                details.Items.Add(new ListViewItem(new[] { "", a.GetDescription() }));
            }
            foreach (KeyValuePair<string, object> pair in a.GetDetails() ?? new Dictionary<string, object>())
            {
                details.Items.Add(new ListViewItem(new[] { pair.Key, Convert.ToString(pair.Value) }));
            }
            TabPage general = new TabPage(Localizer.GetInstance()["PROPERTIES"]);
            general.Controls.Add(details);
            tabs.TabPages.Add(general);
            foreach (ModuleBase module in a.GetTags() ?? new List<ModuleBase>())
            {
                TabPage page = new TabPage(module.GetName());
                if (module.GetView() != null)
                {
                    module.GetView().Dock = DockStyle.Fill;
                    page.Controls.Add(module.GetView());
                }
                tabs.TabPages.Add(page);
                if (b != null && (b == module.GetName() || b == module.GetDescription()))
                {
                    tabs.SelectedTab = page;
                }
            }
            Controls.Add(tabs);
            CommonHelpers.ApplyThemeToForm(this);
        }
    }

    internal class FilePropertiesForm : NodePropertiesForm
    {
        public FilePropertiesForm(FileEntry a, string b) : base(a, b)
        {
        }
    }

    internal class FolderPropertiesForm : NodePropertiesForm
    {
        public FolderPropertiesForm(Folder a, string b) : base(a, b)
        {
        }
    }
}
