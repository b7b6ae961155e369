/*
 * Modal dialog that edits SFTP connection settings: server, port, user, password, private key file
 * and key password. The constructor copies its arguments into public fields and into the matching
 * controls. The OK handler copies the controls back into those fields, and the caller reads them
 * after the dialog closes. Cancel leaves the fields at their constructor values.
 */
#pragma warning disable 1591

namespace App.Sftp
{
    using System;
    using System.Windows.Forms;
    using CloudClient;
    using CloudClient.Properties;
    using System.ComponentModel;
    
    public class SftpLoginForm : global::System.Windows.Forms.Form
    {
        public string Server;
        public string User;
        public string Password;
        public string PrivateKeyFile;
        public int Port;
        public string KeyPassword;
        
        private System.ComponentModel.IContainer components;
        private NumericUpDown numericUpDownPort;
        private Button buttonOK;
        private Button buttonCancel;
        private TextBox textBoxPassword;
        private Label labelPassword;
        private TextBox textBoxUser;
        private Label labelUser;
        private Label labelPort;
        private TextBox textBoxServer;
        private Label labelServer;
        private TextBox textBoxPrivateKeyFile;
        private Label labelPrivateKeyFile;
        private Button buttonBrowse;
        private TextBox textBoxPrivateKeyPassword;
        private Label labelPrivateKeyPassword;
        
        public SftpLoginForm(string server, string user, string password, int port, string privateKeyFile, string keyPassword)
        {
            InitializeComponent();
            // The designer texts are replaced by localized strings here, so InitializeComponent
            // must run first.
            buttonOK.Text = Configuration2.Localizer.GetInstance()["OK"];
            buttonCancel.Text = Configuration2.Localizer.GetInstance()["CANCEL"];
            labelUser.Text = Configuration2.Localizer.GetInstance()["USER"];
            labelPassword.Text = Configuration2.Localizer.GetInstance()["PASSWORD"];
            labelServer.Text = Configuration2.Localizer.GetInstance()["SERVER"];
            labelPort.Text = Configuration2.Localizer.GetInstance()["PORT"];
            labelPrivateKeyFile.Text = Configuration2.Localizer.GetInstance()["PRIVATEKEYFILE"];
            labelPrivateKeyPassword.Text = Configuration2.Localizer.GetInstance()["PRIVATEKEYPASSWORD"];
            KeyPassword = keyPassword;
            Server = server;
            User = user;
            Password = password;
            Port = port;
            PrivateKeyFile = privateKeyFile;
            textBoxPassword.Text = Password;
            textBoxServer.Text = Server;
            textBoxUser.Text = User;
            // The port box allows values from 0 to int.MaxValue, so a negative port makes this
            // assignment throw.
            numericUpDownPort.Value = (decimal)Port;
            textBoxPrivateKeyFile.Text = PrivateKeyFile;
            textBoxPrivateKeyPassword.Text = KeyPassword;
        }
        
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // The button also carries the Cancel dialog result, and the public fields keep their
            // constructor values.
            Close();
        }
        
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The button's OK dialog result closes the form after this handler runs, so the fields
            // hold the edited values only when the result is OK.
            User = textBoxUser.Text;
            PrivateKeyFile = textBoxPrivateKeyFile.Text;
            Password = textBoxPassword.Text;
            Server = textBoxServer.Text;
            Port = (int)numericUpDownPort.Value;
            KeyPassword = textBoxPrivateKeyPassword.Text;
        }
        
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            // Only fills the text box with the chosen .pem path; PrivateKeyFile changes when OK is
            // pressed. The dialog is disposed after use.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "PEM private key file";
            dialog.Filter = "PEM files (*.pem)|*.pem";
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                textBoxPrivateKeyFile.Text = dialog.FileName;
            }
            dialog.Dispose();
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
        /// Builds the layout. The English texts set here are overwritten by the constructor's
        /// localized ones, and the port starts at 22 until the constructor sets it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SftpLoginForm));
            numericUpDownPort = new NumericUpDown();
            buttonOK = new Button();
            buttonCancel = new Button();
            textBoxPassword = new TextBox();
            labelPassword = new Label();
            textBoxUser = new TextBox();
            labelUser = new Label();
            labelPort = new Label();
            textBoxServer = new TextBox();
            labelServer = new Label();
            textBoxPrivateKeyFile = new TextBox();
            labelPrivateKeyFile = new Label();
            buttonBrowse = new Button();
            textBoxPrivateKeyPassword = new TextBox();
            labelPrivateKeyPassword = new Label();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPort).BeginInit();
            this.SuspendLayout();
            // 
            // numericUpDownPort
            // 
            numericUpDownPort.Location = new System.Drawing.Point(218, 28);
            numericUpDownPort.Maximum = new decimal(new int[] { int.MaxValue, 0, 0, 0 });
            numericUpDownPort.Name = "numericUpDownPort";
            numericUpDownPort.Size = new System.Drawing.Size(73, 20);
            numericUpDownPort.TabIndex = 2;
            numericUpDownPort.Value = new decimal(new int[] { 22, 0, 0, 0 });
            // 
            // buttonOK
            // 
            buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new System.Drawing.Point(145, 224);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(75, 23);
            buttonOK.TabIndex = 8;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += new EventHandler(buttonOK_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(226, 224);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(75, 23);
            buttonCancel.TabIndex = 9;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new System.Drawing.Point(160, 77);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.PasswordChar = '*';
            textBoxPassword.Size = new System.Drawing.Size(131, 20);
            textBoxPassword.TabIndex = 4;
            textBoxPassword.UseSystemPasswordChar = true;
            // 
            // labelPassword
            // 
            labelPassword.Location = new System.Drawing.Point(157, 57);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new System.Drawing.Size(134, 17);
            labelPassword.TabIndex = 18;
            labelPassword.Text = "Password";
            // 
            // textBoxUser
            // 
            textBoxUser.Location = new System.Drawing.Point(15, 77);
            textBoxUser.Name = "textBoxUser";
            textBoxUser.Size = new System.Drawing.Size(131, 20);
            textBoxUser.TabIndex = 3;
            // 
            // labelUser
            // 
            labelUser.Location = new System.Drawing.Point(12, 57);
            labelUser.Name = "labelUser";
            labelUser.Size = new System.Drawing.Size(134, 17);
            labelUser.TabIndex = 16;
            labelUser.Text = "User";
            // 
            // labelPort
            // 
            labelPort.AutoSize = true;
            labelPort.Location = new System.Drawing.Point(215, 9);
            labelPort.Name = "labelPort";
            labelPort.Size = new System.Drawing.Size(26, 13);
            labelPort.TabIndex = 15;
            labelPort.Text = "Port";
            // 
            // textBoxServer
            // 
            textBoxServer.Location = new System.Drawing.Point(15, 29);
            textBoxServer.Name = "textBoxServer";
            textBoxServer.Size = new System.Drawing.Size(187, 20);
            textBoxServer.TabIndex = 1;
            // 
            // labelServer
            // 
            labelServer.Location = new System.Drawing.Point(12, 9);
            labelServer.Name = "labelServer";
            labelServer.Size = new System.Drawing.Size(61, 17);
            labelServer.TabIndex = 13;
            labelServer.Text = "Server:";
            // 
            // textBoxPrivateKeyFile
            // 
            textBoxPrivateKeyFile.Location = new System.Drawing.Point(15, 129);
            textBoxPrivateKeyFile.Name = "textBoxPrivateKeyFile";
            textBoxPrivateKeyFile.Size = new System.Drawing.Size(249, 20);
            textBoxPrivateKeyFile.TabIndex = 5;
            // 
            // labelPrivateKeyFile
            // 
            labelPrivateKeyFile.Location = new System.Drawing.Point(12, 109);
            labelPrivateKeyFile.Name = "labelPrivateKeyFile";
            labelPrivateKeyFile.Size = new System.Drawing.Size(279, 17);
            labelPrivateKeyFile.TabIndex = 25;
            labelPrivateKeyFile.Text = "Private Key file";
            // 
            // buttonBrowse
            // 
            buttonBrowse.Location = new System.Drawing.Point(270, 128);
            buttonBrowse.Name = "buttonBrowse";
            buttonBrowse.Size = new System.Drawing.Size(31, 20);
            buttonBrowse.TabIndex = 6;
            buttonBrowse.Text = "...";
            buttonBrowse.UseVisualStyleBackColor = true;
            buttonBrowse.Click += new EventHandler(buttonBrowse_Click);
            // 
            // textBoxPrivateKeyPassword
            // 
            textBoxPrivateKeyPassword.Location = new System.Drawing.Point(15, 182);
            textBoxPrivateKeyPassword.Name = "textBoxPrivateKeyPassword";
            textBoxPrivateKeyPassword.Size = new System.Drawing.Size(131, 20);
            textBoxPrivateKeyPassword.TabIndex = 7;
            // 
            // labelPrivateKeyPassword
            // 
            labelPrivateKeyPassword.Location = new System.Drawing.Point(12, 162);
            labelPrivateKeyPassword.Name = "labelPrivateKeyPassword";
            labelPrivateKeyPassword.Size = new System.Drawing.Size(252, 17);
            labelPrivateKeyPassword.TabIndex = 27;
            labelPrivateKeyPassword.Text = "Private Key password";
            // 
            // SftpLoginForm
            // 
            AcceptButton = buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(313, 259);
            this.Controls.Add(textBoxPrivateKeyPassword);
            this.Controls.Add(labelPrivateKeyPassword);
            this.Controls.Add(buttonBrowse);
            this.Controls.Add(textBoxPrivateKeyFile);
            this.Controls.Add(labelPrivateKeyFile);
            this.Controls.Add(numericUpDownPort);
            this.Controls.Add(buttonOK);
            this.Controls.Add(buttonCancel);
            this.Controls.Add(textBoxPassword);
            this.Controls.Add(labelPassword);
            this.Controls.Add(textBoxUser);
            this.Controls.Add(labelUser);
            this.Controls.Add(labelPort);
            this.Controls.Add(textBoxServer);
            this.Controls.Add(labelServer);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            this.Name = "FormSFTPLogin";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "SFTP Login";
            ((System.ComponentModel.ISupportInitialize)numericUpDownPort).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

#pragma warning restore 1591
