using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Accounts;
using App.Labels;
using App.Metadata;
using CloudSearch;
using Folders;
using Http;
using Capabilities;
using SftpTree;
using Ssh;
using Capabilities;

namespace SftpConnector {
	[NoteAttribute("SFTP")]
	[TagAttribute("SFTP plugin")]
	public class SftpPlugin : CloudDrive2 {
		string Login;
		string Password;
		string ServerAddress;
		int Port;
		string PrivateKeyPath;
		string PrivateKeyPassword;

		ContentService sftpClient;
		ScpSession shellClient;

		public SftpPlugin() {
			Name = "SFTP";
			SetThumbnail(CloudSFTP.Properties.Resources.GetFavicon16());
			SetThumbnailLarge(CloudSFTP.Properties.Resources.GetFavicon32());
			SetPreviewImage(CloudSFTP.Properties.Resources.GetFavicon64());
		}

		SftpConnectionInfo GetConnectionInfo() {
			List<IAuthMethod> authenticationMethod = new List<IAuthMethod>();
			if(!string.IsNullOrEmpty(Password)) {
				authenticationMethod.Add(new PasswordAuthMethod(Login, Password));
			}
			if(!string.IsNullOrEmpty(PrivateKeyPath) && File.Exists(PrivateKeyPath)) {
				PrivateKeyFile privateKeyFile;
				if(!string.IsNullOrEmpty(PrivateKeyPassword)) {
					privateKeyFile = new PrivateKeyFile(PrivateKeyPath, PrivateKeyPassword);
				} else {
					privateKeyFile = new PrivateKeyFile(PrivateKeyPath);
				}
				PrivateKeyFile[] keyFiles = new PrivateKeyFile[] { privateKeyFile };
				authenticationMethod.Add(new PrivateKeyAuthMethod(Login, keyFiles));
			}

			return new SftpConnectionInfo(ServerAddress, Port, Login, authenticationMethod.ToArray());
		}

		public ContentService GetSftpSession() {
			if(sftpClient != null) {
				if(!sftpClient.IsConnected()) {
					sftpClient.Dispose();
					sftpClient = null;
				} else {
					return sftpClient;
				}
			}
			if(sftpClient == null) {
				SftpConnectionInfo connectionInfo = GetConnectionInfo();
				sftpClient = new ContentService(connectionInfo);
				sftpClient.Connect();
			}
			return sftpClient;
		}

		public ScpSession GetScpSession() {
			if(shellClient != null) {
				if(!shellClient.IsConnected()) {
					shellClient.Dispose();
					shellClient = null;
				} else {
					return shellClient;
				}
			}
			if(shellClient == null) {
				SftpConnectionInfo connectionInfo = GetConnectionInfo();
				shellClient = new ScpSession(connectionInfo);
				shellClient.Connect();
			}
			return shellClient;
		}

		public override void Disconnect(AccountInfo Cache) {
			SetSession(Cache);
			Login = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Login", ""));
			Password = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Password", ""));
			ServerAddress = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Server", ""));
			Port = int.Parse(Cache.GetStringProperty(Name + ".Port", "22"));
			ServerAddress = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Server", ""));
			PrivateKeyPath = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".KeyFile", ""));
			PrivateKeyPassword = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".PrivateKeyPassword", ""));
			if(UserInterface.Dialogs2.GetCloudProvider(ref ServerAddress, ref Login, ref Password, ref Port, ref PrivateKeyPath, ref PrivateKeyPassword)) {
				GetSession().SetProperty(Name + ".Login", JsonEncoder.Encrypt(Login), false);
				GetSession().SetProperty(Name + ".Password", JsonEncoder.Encrypt(Password), false);
				GetSession().SetProperty(Name + ".Server", JsonEncoder.Encrypt(ServerAddress), false);
				GetSession().SetProperty(Name + ".KeyFile", JsonEncoder.Encrypt(PrivateKeyPath), false);
				GetSession().SetProperty(Name + ".Port", Port.ToString(), false);
			}
		}

		public override AccountInfo OpenSession() {
			SetSession(new AccountInfo());
			GetSession().Provider = Name;
			if(Connect(GetSession())) {
				GetSession().Name = Login + " - " + ServerAddress;
				return GetSession();
			}
			return null;
		}

		/// <summary>
		/// connect st
		/// </summary>
		bool ConnectST() {
			try {
				GetSftpSession();
				GetSession().SetProperty(Name + ".Login", JsonEncoder.Encrypt(Login), false);
				GetSession().SetProperty(Name + ".Password", JsonEncoder.Encrypt(Password), false);
				GetSession().SetProperty(Name + ".Server", JsonEncoder.Encrypt(ServerAddress), false);
				GetSession().SetProperty(Name + ".KeyFile", JsonEncoder.Encrypt(PrivateKeyPath), false);
				GetSession().SetProperty(Name + ".PrivateKeyPassword", JsonEncoder.Encrypt(PrivateKeyPassword), false);
				GetSession().SetProperty(Name + ".Port", Port.ToString(), false);
				return true;
			} catch {

			}
			return false;
		}

		public override bool Connect(AccountInfo Cache) {
			SetSession(Cache);
			Login = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Login", ""));
			Password = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Password", ""));
			ServerAddress = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".Server", ""));
			Port = int.Parse(Cache.GetStringProperty(Name + ".Port", "22"));
			PrivateKeyPath = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".KeyFile", ""));
			PrivateKeyPassword = JsonEncoder.Decrypt(Cache.GetStringProperty(Name + ".PrivateKeyPassword", ""));

			bool flag = false;
			if(Login.Length > 0 && ServerAddress.Length > 0) {
				flag = ConnectST();
			}
			if(!flag) {
				bool authorize;
				if(authorize = UserInterface.Dialogs2.GetCloudProvider(ref ServerAddress, ref Login, ref Password, ref Port, ref PrivateKeyPath, ref PrivateKeyPassword)) {
					return ConnectST();
				}
				return authorize;
			}
			return true;
		}

		public override bool Initialize() {
			try {
				Children = new List<Folder>();
				IsOnline();
				SftpDirectory s = new SftpDirectory("/", null, this);
				if(!s.IsLoaded()) {
					return false;
				}
				Children.Add(s);
				return true;
			} catch(InvalidProgramException e) {
				throw e;
			} catch {
				Children = null;
			}
			return false;
		}

		public override bool IsOnline() {
			try {
				VolumeStats fs = sftpClient.GetStatus("/");
				SetUsedSpace((long)(fs.GetTotalBlocks() * fs.GetFragmentSize()));
				Available = (long)(fs.GetAvailableBlocks() * fs.GetFragmentSize());
			} catch {
				return false;
			}
			return false;
		}

		public override bool ValidateToken(ProviderCapability Feature) {
			switch(Feature) {
				case ProviderCapability.GetFile:
				case ProviderCapability.PutFile:
				case ProviderCapability.MakeFolder:
				case ProviderCapability.RenameFile:
				case ProviderCapability.MoveFile:
					return false;
				case ProviderCapability.SingleCloseConnection:
				case ProviderCapability.SameTimeFileUpload:
					return true;
			}
			return false;
		}
	}
}
