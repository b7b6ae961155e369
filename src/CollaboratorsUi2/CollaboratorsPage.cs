/*
 * Abstract WinForms page that lists a storage node's collaborators and lets the user add one by
 * email, change a selected one's role, or remove one. Initialize builds the controls, sets their
 * captions from the Localizer, binds the role list to both the add combo box and a right-click
 * menu, then loads the list. Each action calls an overload on the node's GetHost() object and
 * shows a message box if the returned Result is not ok. It then reloads the list through
 * RefreshCollaborators either way. Subclasses must fill roles before Initialize and turn
 * collaborators into ListView rows in _addCollaboratorsToList.
 */
using Collaborators2;
using Configuration2;
using Core;
using Http;
using Results2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CollaboratorsUi2
{
    public abstract class CollaboratorsPageBase : UserControl
    {
        /// <summary>
        /// Node whose host performs every list, add, change and remove call; assigned in
        /// Initialize.
        /// </summary>
        protected StorageNode collaborationHost;
        /// <summary>
        /// Role pairs: Key is the value sent to the host, Value is the text shown to the user.
        /// </summary>
        protected List<KeyValuePair<string, string>> roles;

        private IContainer components;
        protected ListView listCollaborators;
        private ColumnHeader columnName;
        private ColumnHeader columnEmail;
        private ColumnHeader columnPermissions;
        private ColumnHeader columnStatus;
        private Button buttonAdd;
        private Button buttonRemove;
        private GroupBox groupBoxAdd;
        private TableLayoutPanel tableLayoutPanel1;
        private Label labelRole;
        private Label labelEmail;
        private TextBox textBoxEmail;
        private ComboBox comboBoxRoles;

        protected CollaboratorsPageBase()
        {
            roles = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Called by RefreshCollaborators after the list is cleared; the role and remove handlers
        /// cast each row's Tag back to Collaborator and ignore rows whose Tag is null.
        /// </summary>
        protected abstract void _addCollaboratorsToList(List<Collaborator> collaboratorList);

        /// <summary>
        /// Must run before the page is used, because it creates the controls that the handlers and
        /// RefreshCollaborators read.
        /// </summary>
        protected void Initialize(StorageNode host)
        {
            InitializeComponent();
            columnName.Text = Localizer.GetInstance()["NAME"];
            columnEmail.Text = Localizer.GetInstance()["EMAIL"];
            columnPermissions.Text = Localizer.GetInstance()["PERMISSIONS"];
            columnStatus.Text = Localizer.GetInstance()["STATUS"];
            buttonRemove.Text = Localizer.GetInstance()["REMOVE"];
            buttonAdd.Text = Localizer.GetInstance()["ADD"];
            labelEmail.Text = Localizer.GetInstance()["EMAIL"];
            labelRole.Text = Localizer.GetInstance()["PERMISSIONS"];
            groupBoxAdd.Text = Localizer.GetInstance()["ADDCOLLABORATOR"];

            // WinForms rejects a Transparent BackColor unless this style is set first.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;

            collaborationHost = host;
            // SelectedValue becomes the chosen pair's Key, which OnAddClick passes to the host.
            comboBoxRoles.DataSource = roles;
            comboBoxRoles.DisplayMember = "Value";
            comboBoxRoles.ValueMember = "Key";

            // Menu items are built once from the current roles, each tagged with its role key, so
            // roles added after Initialize never appear here.
            var toolStrip = new ContextMenuStrip();
            foreach (var item in roles)
            {
                var menuItem = new ToolStripMenuItem
                {
                    Text = item.Value,
                    Tag = item.Key
                };
                menuItem.Click += OnRoleMenuClick;
                toolStrip.Items.Add(menuItem);
            }
            toolStrip.Items.Add(new ToolStripSeparator());
            var removeMenuItem = new ToolStripMenuItem
            {
                Text = Configuration2.Localizer.GetInstance()["REMOVE"]
            };
            removeMenuItem.Click += (sender, e) => { OnRemoveClick(sender, e); };
            toolStrip.Items.Add(removeMenuItem);
            listCollaborators.ContextMenuStrip = toolStrip;

            // Needs collaborationHost, so it runs after the assignment above.
            RefreshCollaborators();
        }

        /// <summary>
        /// Sets the selected collaborator's role to the clicked item's key through the
        /// three-argument ShouldInclude; does nothing with no selection or a row without a Tag.
        /// </summary>
        protected virtual void OnRoleMenuClick(object sender, EventArgs e)
        {
            var selectedRole = ((ToolStripMenuItem)sender).Tag as string;
            if (listCollaborators.SelectedItems.Count == 0)
                return;
            var item = listCollaborators.SelectedItems[0];
            if (item.Tag == null)
                return;
            Collaborator info = (Collaborator)item.Tag;
            Result answer = collaborationHost.GetHost().ShouldInclude(collaborationHost, info, selectedRole);
            if (!answer)
            {
                MessageBox.Show("Could not change collaborator role, error: " + answer.GetMessage(), JsonEncoder.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reloads even after a failure so the list reflects what the host now reports.
            RefreshCollaborators();
        }

        /// <summary>
        /// Asks the host for collaborators through the one-argument ShouldInclude; if its data is
        /// null or not a List&lt;Collaborator&gt;, the list stays empty.
        /// </summary>
        protected void RefreshCollaborators()
        {
            listCollaborators.Items.Clear();
            var users = collaborationHost.GetHost().ShouldInclude(collaborationHost).GetData() as List<Collaborator>;
            if (users != null)
            {
                _addCollaboratorsToList(users);
            }
        }

        /// <summary>
        /// Sends the typed email and the combo box role to MatchesPattern; an empty text box does
        /// nothing, while any other text is passed on unchecked.
        /// </summary>
        protected virtual void OnAddClick(object sender, EventArgs e)
        {
            if (textBoxEmail.Text.Length == 0)
                return;
            // Null when roles is empty or nothing is selected.
            var selectedRole = comboBoxRoles.SelectedValue as string;
            Result result = collaborationHost.GetHost().MatchesPattern(collaborationHost, textBoxEmail.Text, selectedRole);
            if (!result)
            {
                MessageBox.Show("Could not add collaborator, error: " + result.GetMessage(), JsonEncoder.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            RefreshCollaborators();
        }


        /// <summary>
        /// Removes the selected collaborator through the two-argument ShouldInclude; shared by the
        /// Remove button and the context menu's Remove item.
        /// </summary>
        protected virtual void OnRemoveClick(object sender, EventArgs e)
        {
            if (listCollaborators.SelectedItems.Count == 0)
                return;
            var item = listCollaborators.SelectedItems[0];
            if (item.Tag == null)
                return;
            Collaborator info = (Collaborator)item.Tag;
            Result answer = collaborationHost.GetHost().ShouldInclude(collaborationHost, info);
            if (!answer)
            {
                MessageBox.Show("Could not remove collaborator, error: " + answer.GetMessage(), JsonEncoder.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshCollaborators();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls; the caption texts set here are overwritten by
        /// Localizer strings in Initialize.
        /// </summary>
        private void InitializeComponent()
        {
            this.listCollaborators = new ListView();
            this.columnName = new ColumnHeader();
            this.columnEmail = new ColumnHeader();
            this.columnPermissions = new ColumnHeader();
            this.columnStatus = new ColumnHeader();
            this.buttonAdd = new Button();
            this.buttonRemove = new Button();
            this.groupBoxAdd = new GroupBox();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.labelRole = new Label();
            this.labelEmail = new Label();
            this.textBoxEmail = new TextBox();
            this.comboBoxRoles = new ComboBox();
            this.groupBoxAdd.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listCollaborators
            // 
            this.listCollaborators.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listCollaborators.BorderStyle = BorderStyle.FixedSingle;
            this.listCollaborators.Columns.AddRange(new ColumnHeader[] { this.columnName, this.columnEmail, this.columnPermissions, this.columnStatus });
            this.listCollaborators.FullRowSelect = true;
            this.listCollaborators.Location = new Point(4, 4);
            this.listCollaborators.MultiSelect = false;
            this.listCollaborators.Name = "listViewCollaboratos";
            this.listCollaborators.Size = new Size(389, 264);
            this.listCollaborators.TabIndex = 0;
            this.listCollaborators.UseCompatibleStateImageBehavior = false;
            this.listCollaborators.View = View.Details;
            // 
            // columnName
            // 
            this.columnName.Width = 88;
            // 
            // columnEmail
            // 
            this.columnEmail.Width = 100;
            // 
            // columnPermissions
            // 
            this.columnPermissions.Width = 102;
            // 
            // columnStatus
            // 
            this.columnStatus.Width = 92;
            // 
            // buttonAdd
            // 
            this.buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonAdd.Location = new Point(6, 87);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new Size(75, 23);
            this.buttonAdd.TabIndex = 1;
            this.buttonAdd.Text = "Add";
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new EventHandler(this.OnAddClick);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonRemove.Location = new Point(4, 274);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new Size(75, 23);
            this.buttonRemove.TabIndex = 2;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new EventHandler(this.OnRemoveClick);
            // 
            // groupBoxAdd
            // 
            this.groupBoxAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBoxAdd.Controls.Add(this.tableLayoutPanel1);
            this.groupBoxAdd.Controls.Add(this.buttonAdd);
            this.groupBoxAdd.Location = new Point(4, 318);
            this.groupBoxAdd.Name = "groupBoxAdd";
            this.groupBoxAdd.Size = new Size(389, 116);
            this.groupBoxAdd.TabIndex = 3;
            this.groupBoxAdd.TabStop = false;
            this.groupBoxAdd.Text = "Add collaborator";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.labelRole, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.labelEmail, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBoxEmail, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.comboBoxRoles, 1, 1);
            this.tableLayoutPanel1.Location = new Point(7, 20);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new Size(376, 61);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // labelRole
            // 
            this.labelRole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.labelRole.AutoSize = true;
            this.labelRole.Location = new Point(3, 26);
            this.labelRole.Name = "labelRole";
            this.labelRole.Size = new Size(29, 27);
            this.labelRole.TabIndex = 2;
            this.labelRole.Text = "Role";
            this.labelRole.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // labelEmail
            // 
            this.labelEmail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.labelEmail.AutoSize = true;
            this.labelEmail.Location = new Point(3, 0);
            this.labelEmail.Name = "labelEmail";
            this.labelEmail.Size = new Size(32, 26);
            this.labelEmail.TabIndex = 0;
            this.labelEmail.Text = "Email";
            this.labelEmail.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxEmail
            // 
            this.textBoxEmail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.textBoxEmail.Location = new Point(41, 3);
            this.textBoxEmail.Name = "textBoxEmail";
            this.textBoxEmail.Size = new Size(245, 20);
            this.textBoxEmail.TabIndex = 1;
            // 
            // comboBoxRoles
            // 
            this.comboBoxRoles.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxRoles.FormattingEnabled = true;
            this.comboBoxRoles.Location = new Point(41, 29);
            this.comboBoxRoles.Name = "comboBoxRoles";
            this.comboBoxRoles.Size = new Size(245, 21);
            this.comboBoxRoles.TabIndex = 3;
            // 
            // CollaboratorsPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxAdd);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.listCollaborators);
            this.Name = "CollaboratorsPage";
            this.Size = new Size(396, 437);
            this.groupBoxAdd.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
