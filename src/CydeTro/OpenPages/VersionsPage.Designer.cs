using System.Windows.Forms;
using System;
using System.Collections.Generic;
using FileSystem;
using Documents2;
using Results2;
using Configuration2;
using App.ImageScaling;
using Shared.Helpers;
using Download2;
using VersionDownloader;

namespace Controls
{
    public class VersionListControl : UserControl
    {
        protected FileEntry versionSource;
        protected ToolStripMenuItem restoreMenuItem;
        private System.ComponentModel.IContainer components;
        protected ListView versionList;
        private ColumnHeader columnHeader;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;

        public VersionListControl(FileEntry dObject, bool shared = false)
        {
            InitializeComponent();

            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;

            this.columnHeader.Text = Localizer.GetInstance()["NAME"];
            this.columnHeader1.Text = Localizer.GetInstance()["SIZE"];
            this.columnHeader2.Text= Localizer.GetInstance()["DATE"];
            this.columnHeader3.Text= Localizer.GetInstance()["USER"];

            versionSource = dObject;

            ContextMenuStrip ctxMenuStrip = new ContextMenuStrip();
            ctxMenuStrip.Items.Add(Localizer.GetInstance()["OPEN"], null, OpenFile);
            ctxMenuStrip.Items.Add(Localizer.GetInstance()["DOWNLOAD"], DpiScaler.GetScaledImage("actualizaciones16x16.png", 16, this, null), DownLoad);

            restoreMenuItem = new ToolStripMenuItem(Localizer.GetInstance()["RESTOREVERSION"], DpiScaler.GetScaledImage("revisons16x16.png", 16, this, null), RestoreVersion);
            ctxMenuStrip.Items.Add(restoreMenuItem);
            ctxMenuStrip.Opening += (s, args) =>
            {
                DocumentInfo selected = versionList.SelectedItems.Count > 0 ? versionList.SelectedItems[0].Tag as DocumentInfo : null;
                restoreMenuItem.Visible = selected != null && selected.GetIsHidden();
            };
            versionList.ContextMenuStrip = ctxMenuStrip;

            if (shared)
            {
                this.columnHeader.Width += this.columnHeader1.Width + this.columnHeader2.Width + this.columnHeader3.Width;
                this.columnHeader1.Width = 0;
                this.columnHeader2.Width = 0;
                this.columnHeader3.Width = 0;
            }

            BuildList();
        }

        private void RestoreVersion(object sender, EventArgs e)
        {
            if (this.versionList.SelectedItems.Count == 0) 
                return;

            DocumentInfo version = this.versionList.SelectedItems[0].Tag as DocumentInfo;
            Result err = versionSource.Locate(version);
            if(!(bool)err)
            {
                MessageBox.Show(Localizer.GetInstance()["ERRORRESTORINGVERSION"] + " " + err.GetMessage());
            }
            BuildList();
        }


        private void OpenFile(object sender, EventArgs e)
        {
            if (this.versionList.SelectedItems.Count == 0) 
                return;
            DocumentInfo version = this.versionList.SelectedItems[0].Tag as DocumentInfo;

            StreamTransfer versionStream = versionSource.FindNode(version);
            var openForm = new VersionOpenForm();
            openForm.Show();
            openForm.BeginDownload(versionStream, version, null);
        }

        private void DownLoad(object sender, EventArgs e)
        {
            if (this.versionList.SelectedItems.Count == 0) 
                return;
            DocumentInfo version = this.versionList.SelectedItems[0].Tag as DocumentInfo;

            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = version.Name;
            if(saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                StreamTransfer versionStream = versionSource.FindNode(version);
                var openForm = new VersionOpenForm();
                openForm.Show();
                openForm.BeginDownload(versionStream, version, saveFileDialog.FileName);
            }

        }

        private void BuildList()
        {
            versionList.Items.Clear();
            Result results = versionSource.GetStatus();
            if ((bool)results)
            {
                foreach (DocumentInfo version in results.GetData() as List<DocumentInfo>)
                {
                    var item = new ListViewItem(new string[] { version.Name, CommonHelpers.FormatByteSize(version.Size), version.Date.ToLocalTime().ToString(), version.User })
                    { Tag = version };
                    versionList.Items.Add(item);
                    restoreMenuItem.Visible = version.GetIsHidden();
                }
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Código generado por el Diseñador de componentes

        /// <summary> 
        /// Método necesario para admitir el Diseñador. No se puede modificar 
        /// el contenido del método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.versionList = new System.Windows.Forms.ListView();
            this.columnHeader = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listViewCollaboratos
            // 
            this.versionList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.versionList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.versionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader,
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.versionList.FullRowSelect = true;
            this.versionList.Location = new System.Drawing.Point(3, 3);
            this.versionList.MultiSelect = false;
            this.versionList.Name = "listViewCollaboratos";
            this.versionList.Size = new System.Drawing.Size(367, 385);
            this.versionList.TabIndex = 1;
            this.versionList.UseCompatibleStateImageBehavior = false;
            this.versionList.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader
            // 
            this.columnHeader.Width = 88;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 85;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Width = 115;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 92;
            // 
            // VersionsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.versionList);
            this.Name = "VersionsPage";
            this.Size = new System.Drawing.Size(375, 391);
            this.ResumeLayout(false);

        }

        #endregion

    }
}
