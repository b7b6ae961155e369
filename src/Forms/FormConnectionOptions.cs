/*
 * Shows a fixed dialog where the user chooses proxy authentication: either the default Windows
 * credentials or a typed user name and password. The constructor localizes the captions and loads
 * the saved choice and credentials from the shared settings file, decoding the password through
 * Http.JsonEncoder. Two radio handlers enable the credential boxes only while the specify-user
 * option is checked. Only OK writes back, re-encoding the password and saving; Cancel leaves
 * settings untouched.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ProxyOptions
{
    public class ProxyOptionsForm : Form
	{
		private System.ComponentModel.IContainer components;

		private GroupBox groupBoxConnection;

		private TableLayoutPanel tableLayoutPanelCredentials;

		private Label labelProxyUser;

		private TextBox textBoxProxyUser;

		private Label labelProxyPassword;

		private TextBox textBoxProxyPassword;

		private RadioButton radioButtonProxyEnterUser;

		private RadioButton radioButtonProxyUseDefault;

		private Button buttonProxy;

		private Label labelProxy;

		private Button buttonOK;

		private Button buttonCancel;

		public ProxyOptionsForm()
		{
			InitializeComponent();
			groupBoxConnection.Text = Configuration2.Localizer.GetInstance()["NETWORK"];
			Text = Configuration2.Localizer.GetInstance()["NETWORK"];
			labelProxy.Text = Configuration2.Localizer.GetInstance()["PROXYLABEL"];
			buttonProxy.Text = Configuration2.Localizer.GetInstance()["CHANGEPROXY"] + "...";
			radioButtonProxyUseDefault.Text = Configuration2.Localizer.GetInstance()["PROXYDEFAULTUSER"];
			radioButtonProxyEnterUser.Text = Configuration2.Localizer.GetInstance()["PROXYSPECIFYUSER"];
			labelProxyUser.Text = Configuration2.Localizer.GetInstance()["USER"];
			labelProxyPassword.Text = Configuration2.Localizer.GetInstance()["PASSWORD"];
			// The designer already checks the default option and disables both boxes, so a stored
			// true causes no CheckedChanged and the boxes stay disabled, while a stored false
			// checks the other button, whose handlers enable them.
			radioButtonProxyUseDefault.Checked = AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("DefailtProxyAuth");
			radioButtonProxyEnterUser.Checked = !radioButtonProxyUseDefault.Checked;
			textBoxProxyUser.Text = AppSettings.SettingsStore.GetInstance().settingsFile.GetString("ProxyUser");
			textBoxProxyPassword.Text = Http.JsonEncoder.DecodeString(AppSettings.SettingsStore.GetInstance().settingsFile.GetString("ProxyPass"));
			buttonOK.Text = Configuration2.Localizer.GetInstance()["OK"];
			buttonCancel.Text = Configuration2.Localizer.GetInstance()["CANCEL"];
		}

		private void buttonProxy_Click(object sender, EventArgs e)
		{
			try
			{
				// Opens the Windows Internet Options control panel with ",4" selecting its tab; if
				// the launch fails, a message box is shown instead.
				Process.Start("inetcpl.cpl", ",4");
			} catch
			{
				MessageBox.Show("Can not open proxy settings, please open proxy settings from Internet Explore or Google Chrome");
			}
		}

		private void radioButtonProxyUseDefault_CheckedChanged(object sender, EventArgs e)
		{
			textBoxProxyPassword.Enabled = !radioButtonProxyUseDefault.Checked;
			textBoxProxyUser.Enabled = !radioButtonProxyUseDefault.Checked;
		}

		/// <summary>
		/// Reads the default button's state, so either handler gives the same result whichever
		/// radio raises the event.
		/// </summary>
		private void radioButtonProxyEnterUser_CheckedChanged(object sender, EventArgs e)
		{
			textBoxProxyPassword.Enabled = !radioButtonProxyUseDefault.Checked;
			textBoxProxyUser.Enabled = !radioButtonProxyUseDefault.Checked;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			// Runs before the dialog closes through buttonOK's DialogResult of OK; the password is
			// stored encoded, matching the decode in the constructor.
			AppSettings.SettingsStore.GetInstance().settingsFile.SetValue("DefailtProxyAuth", radioButtonProxyUseDefault.Checked);
			AppSettings.SettingsStore.GetInstance().settingsFile.SetValue("ProxyUser", textBoxProxyUser.Text);
			AppSettings.SettingsStore.GetInstance().settingsFile.SetValue("ProxyPass", Http.JsonEncoder.EncodeString(textBoxProxyPassword.Text));
			AppSettings.SettingsStore.GetInstance().settingsFile.Save();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			groupBoxConnection = new System.Windows.Forms.GroupBox();
			tableLayoutPanelCredentials = new System.Windows.Forms.TableLayoutPanel();
			labelProxyUser = new System.Windows.Forms.Label();
			textBoxProxyUser = new System.Windows.Forms.TextBox();
			labelProxyPassword = new System.Windows.Forms.Label();
			textBoxProxyPassword = new System.Windows.Forms.TextBox();
			radioButtonProxyEnterUser = new System.Windows.Forms.RadioButton();
			radioButtonProxyUseDefault = new System.Windows.Forms.RadioButton();
			buttonProxy = new System.Windows.Forms.Button();
			labelProxy = new System.Windows.Forms.Label();
			buttonOK = new System.Windows.Forms.Button();
			buttonCancel = new System.Windows.Forms.Button();
			groupBoxConnection.SuspendLayout();
			tableLayoutPanelCredentials.SuspendLayout();
			SuspendLayout();
			groupBoxConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			groupBoxConnection.Controls.Add(tableLayoutPanelCredentials);
			groupBoxConnection.Controls.Add(radioButtonProxyEnterUser);
			groupBoxConnection.Controls.Add(radioButtonProxyUseDefault);
			groupBoxConnection.Controls.Add(buttonProxy);
			groupBoxConnection.Controls.Add(labelProxy);
			groupBoxConnection.Location = new System.Drawing.Point(8, 6);
			groupBoxConnection.Name = "groupBoxConnection";
			groupBoxConnection.Size = new System.Drawing.Size(454, 189);
			groupBoxConnection.TabIndex = 0;
			groupBoxConnection.TabStop = false;
			groupBoxConnection.Text = "Connection";
			tableLayoutPanelCredentials.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			tableLayoutPanelCredentials.ColumnCount = 4;
			tableLayoutPanelCredentials.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			tableLayoutPanelCredentials.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			tableLayoutPanelCredentials.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			tableLayoutPanelCredentials.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			tableLayoutPanelCredentials.Controls.Add(labelProxyUser, 0, 0);
			tableLayoutPanelCredentials.Controls.Add(textBoxProxyUser, 1, 0);
			tableLayoutPanelCredentials.Controls.Add(labelProxyPassword, 2, 0);
			tableLayoutPanelCredentials.Controls.Add(textBoxProxyPassword, 3, 0);
			tableLayoutPanelCredentials.Location = new System.Drawing.Point(12, 141);
			tableLayoutPanelCredentials.Name = "tableLayoutPanel14";
			tableLayoutPanelCredentials.RowCount = 1;
			tableLayoutPanelCredentials.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
			tableLayoutPanelCredentials.Size = new System.Drawing.Size(435, 27);
			tableLayoutPanelCredentials.TabIndex = 4;
			labelProxyUser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			labelProxyUser.AutoSize = true;
			labelProxyUser.Location = new System.Drawing.Point(3, 0);
			labelProxyUser.Name = "labelProxyUser";
			labelProxyUser.Size = new System.Drawing.Size(32, 27);
			labelProxyUser.TabIndex = 0;
			labelProxyUser.Text = "User:";
			labelProxyUser.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			textBoxProxyUser.Enabled = false;
			textBoxProxyUser.Location = new System.Drawing.Point(41, 3);
			textBoxProxyUser.Name = "textBoxProxyUser";
			textBoxProxyUser.Size = new System.Drawing.Size(91, 20);
			textBoxProxyUser.TabIndex = 1;
			labelProxyPassword.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			labelProxyPassword.AutoSize = true;
			labelProxyPassword.Location = new System.Drawing.Point(138, 0);
			labelProxyPassword.Name = "labelProxyPassword";
			labelProxyPassword.Size = new System.Drawing.Size(56, 27);
			labelProxyPassword.TabIndex = 2;
			labelProxyPassword.Text = "Password:";
			labelProxyPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			textBoxProxyPassword.Enabled = false;
			textBoxProxyPassword.Location = new System.Drawing.Point(200, 3);
			textBoxProxyPassword.Name = "textBoxProxyPassword";
			textBoxProxyPassword.PasswordChar = '*';
			textBoxProxyPassword.Size = new System.Drawing.Size(91, 20);
			textBoxProxyPassword.TabIndex = 3;
			radioButtonProxyEnterUser.AutoSize = true;
			radioButtonProxyEnterUser.Location = new System.Drawing.Point(7, 113);
			radioButtonProxyEnterUser.Name = "radioButtonProxyEnterUser";
			radioButtonProxyEnterUser.Size = new System.Drawing.Size(265, 17);
			radioButtonProxyEnterUser.TabIndex = 3;
			radioButtonProxyEnterUser.Text = "Specify user and password for proxy authentication";
			radioButtonProxyEnterUser.UseVisualStyleBackColor = true;
			radioButtonProxyEnterUser.CheckedChanged += new System.EventHandler(radioButtonProxyEnterUser_CheckedChanged);
			radioButtonProxyUseDefault.AutoSize = true;
			radioButtonProxyUseDefault.Checked = true;
			radioButtonProxyUseDefault.Location = new System.Drawing.Point(7, 86);
			radioButtonProxyUseDefault.Name = "radioButtonProxyUseDefault";
			radioButtonProxyUseDefault.Size = new System.Drawing.Size(400, 17);
			radioButtonProxyUseDefault.TabIndex = 2;
			radioButtonProxyUseDefault.TabStop = true;
			radioButtonProxyUseDefault.Text = "Use default Windows user for proxy authentication or no authentication required";
			radioButtonProxyUseDefault.UseVisualStyleBackColor = true;
			radioButtonProxyUseDefault.CheckedChanged += new System.EventHandler(radioButtonProxyUseDefault_CheckedChanged);
			buttonProxy.AutoSize = true;
			buttonProxy.Location = new System.Drawing.Point(12, 54);
			buttonProxy.Name = "buttonProxy";
			buttonProxy.Size = new System.Drawing.Size(159, 23);
			buttonProxy.TabIndex = 1;
			buttonProxy.Text = "Change proxy settings";
			buttonProxy.UseVisualStyleBackColor = true;
			buttonProxy.Click += new System.EventHandler(buttonProxy_Click);
			labelProxy.Location = new System.Drawing.Point(9, 16);
			labelProxy.Name = "labelProxy";
			labelProxy.Size = new System.Drawing.Size(438, 34);
			labelProxy.TabIndex = 0;
			labelProxy.Text = "Air Explorer uses your computer proxy configuration to connect to the network";
			buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			buttonOK.Location = new System.Drawing.Point(303, 206);
			buttonOK.Name = "buttonOK";
			buttonOK.Size = new System.Drawing.Size(75, 23);
			buttonOK.TabIndex = 1;
			buttonOK.Text = "OK";
			buttonOK.UseVisualStyleBackColor = true;
			buttonOK.Click += new System.EventHandler(buttonOK_Click);
			buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			buttonCancel.Location = new System.Drawing.Point(384, 206);
			buttonCancel.Name = "buttonCancel";
			buttonCancel.Size = new System.Drawing.Size(75, 23);
			buttonCancel.TabIndex = 2;
			buttonCancel.Text = "Cancel";
			buttonCancel.UseVisualStyleBackColor = true;
			AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(474, 241);
			Controls.Add(buttonOK);
			Controls.Add(buttonCancel);
			Controls.Add(groupBoxConnection);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormConnectionOptions";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "FormConnectionOptions";
			groupBoxConnection.ResumeLayout(false);
			groupBoxConnection.PerformLayout();
			tableLayoutPanelCredentials.ResumeLayout(false);
			tableLayoutPanelCredentials.PerformLayout();
			ResumeLayout(false);
		}
	}
}
