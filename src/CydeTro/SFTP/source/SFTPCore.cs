/*
 * Connects the application's cloud-drive layer to an SSH server over SFTP. Connect reads stored
 * settings from the account's properties and opens an SftpClient through GetSftpSession. If the
 * login or server is missing or the connection fails, it shows a dialog and tries once more, and a
 * successful connection writes the settings back. GetSftpSession and GetScpSession each cache one
 * client, rebuild it once it has dropped, and pass host-key checks to CheckHostKey, which pins one
 * fingerprint per account. Initialize then reads disk space and builds the folder list from the
 * root "/".
 */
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
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Capabilities;

namespace SftpConnector {
	[NoteAttribute("SFTP")]
	[TagAttribute("SFTP plugin")]
	public class SftpPlugin : CloudDrive2 {
		/// <summary>
		/// Connect and Disconnect load these credential fields from the account properties, and
		/// GetConnectionInfo reads them each time it builds a client.
		/// </summary>
		string Login;
		string Password;
		string ServerAddress;
		int Port;
		string PrivateKeyPath;
		string PrivateKeyPassword;

		/// <summary>
		/// These are cached clients, reused while connected and replaced once they report a dropped
		/// connection.
		/// </summary>
		SftpClient sftpClient;
		SshClient shellClient;

		public SftpPlugin() {
			// Name also prefixes every property key, such as "SFTP.Login", so changing it makes
			// the stored settings unreadable.
			Name = "SFTP";
			SetThumbnail(CloudSFTP.Properties.Resources.GetFavicon16());
			SetThumbnailLarge(CloudSFTP.Properties.Resources.GetFavicon32());
			SetPreviewImage(CloudSFTP.Properties.Resources.GetFavicon64());
		}

		/// <summary>
		/// Password login is offered first, then key login. A key path whose file does not exist is
		/// skipped without error, and with neither method the array is empty.
		/// </summary>
		ConnectionInfo GetConnectionInfo() {
			List<AuthenticationMethod> authenticationMethod = new List<AuthenticationMethod>();
			if(!string.IsNullOrEmpty(Password)) {
				authenticationMethod.Add(new PasswordAuthenticationMethod(Login, Password));
			}
			if(!string.IsNullOrEmpty(PrivateKeyPath) && File.Exists(PrivateKeyPath)) {
				PrivateKeyFile privateKeyFile;
				if(!string.IsNullOrEmpty(PrivateKeyPassword)) {
					privateKeyFile = new PrivateKeyFile(PrivateKeyPath, PrivateKeyPassword);
				} else {
					privateKeyFile = new PrivateKeyFile(PrivateKeyPath);
				}
				PrivateKeyFile[] keyFiles = new PrivateKeyFile[] { privateKeyFile };
				authenticationMethod.Add(new PrivateKeyAuthenticationMethod(Login, keyFiles));
			}

			return new ConnectionInfo(ServerAddress, Port, Login, authenticationMethod.ToArray());
		}

		/// <summary>
		/// A client that has dropped is disposed and replaced. If Connect throws, the new client
		/// stays in the field unconnected, so the next call disposes it and tries again.
		/// </summary>
		public SftpClient GetSftpSession() {
			if(sftpClient != null) {
				if(!sftpClient.IsConnected) {
					sftpClient.Dispose();
					sftpClient = null;
				} else {
					return sftpClient;
				}
			}
			if(sftpClient == null) {
				ConnectionInfo connectionInfo = GetConnectionInfo();
				sftpClient = new SftpClient(connectionInfo);
				// The handler is attached before Connect, so the key check runs during the
				// handshake.
				sftpClient.HostKeyReceived += CheckHostKey;
				sftpClient.Connect();
			}
			return sftpClient;
		}

		// The server's key as first seen is kept with the account; the same server showing another key is refused.
		void CheckHostKey(object sender, Renci.SshNet.Common.HostKeyEventArgs e) {
			// The trailing space keeps "srv:22" from matching a stored "srv:220 ..." value.
			string server = ServerAddress + ":" + Port + " ";
			string known = GetSession().GetStringProperty(Name + ".HostKey", "");
			// With a stored value of "srv:22 X", fingerprint X matches and is trusted, while
			// fingerprint Y starts with the prefix but differs, so it is refused. A stored value
			// for another server or port lacks the prefix, so any key is trusted and then
			// overwrites it, which means only one server is pinned at a time.
			e.CanTrust = !known.StartsWith(server) || known == server + e.FingerPrintSHA256;
			if(e.CanTrust) {
				GetSession().SetProperty(Name + ".HostKey", server + e.FingerPrintSHA256, false);
			}
		}

		public SshClient GetScpSession() {
			if(shellClient != null) {
				if(!shellClient.IsConnected) {
					shellClient.Dispose();
					shellClient = null;
				} else {
					return shellClient;
				}
			}
			if(shellClient == null) {
				ConnectionInfo connectionInfo = GetConnectionInfo();
				shellClient = new SshClient(connectionInfo);
				shellClient.HostKeyReceived += CheckHostKey;
				shellClient.Connect();
			}
			return shellClient;
		}

		public override void Disconnect(AccountInfo Cache) {
			SetSession(Cache);
			Login = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Login", ""));
			Password = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Password", ""));
			ServerAddress = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Server", ""));
			// int.Parse throws if the stored port is not numeric.
			Port = int.Parse(Cache.GetStringProperty(Name + ".Port", "22"));
			ServerAddress = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Server", ""));
			PrivateKeyPath = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".KeyFile", ""));
			PrivateKeyPassword = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".PrivateKeyPassword", ""));
			// Settings are saved only if the dialog returns true.
			if(UserInterface.Dialogs2.GetCloudProvider(ref ServerAddress, ref Login, ref Password, ref Port, ref PrivateKeyPath, ref PrivateKeyPassword)) {
				GetSession().SetProperty(Name + ".Login", JsonEncoder.EncodeString(Login), false);
				GetSession().SetProperty(Name + ".Password", JsonEncoder.EncodeString(Password), false);
				GetSession().SetProperty(Name + ".Server", JsonEncoder.EncodeString(ServerAddress), false);
				GetSession().SetProperty(Name + ".KeyFile", JsonEncoder.EncodeString(PrivateKeyPath), false);
				GetSession().SetProperty(Name + ".Port", Port.ToString(), false);
			}
		}

		public override AccountInfo OpenSession() {
			SetSession(new AccountInfo());
			GetSession().Provider = Name;
			// On success the account is named "login - server", and null is returned on failure.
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
			// Any connection or authentication exception yields false, and settings are written
			// only after the session opens.
			try {
				GetSftpSession();
				GetSession().SetProperty(Name + ".Login", JsonEncoder.EncodeString(Login), false);
				GetSession().SetProperty(Name + ".Password", JsonEncoder.EncodeString(Password), false);
				GetSession().SetProperty(Name + ".Server", JsonEncoder.EncodeString(ServerAddress), false);
				GetSession().SetProperty(Name + ".KeyFile", JsonEncoder.EncodeString(PrivateKeyPath), false);
				GetSession().SetProperty(Name + ".PrivateKeyPassword", JsonEncoder.EncodeString(PrivateKeyPassword), false);
				GetSession().SetProperty(Name + ".Port", Port.ToString(), false);
				return true;
			} catch {

			}
			return false;
		}

		public override bool Connect(AccountInfo Cache) {
			SetSession(Cache);
			Login = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Login", ""));
			Password = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Password", ""));
			ServerAddress = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".Server", ""));
			Port = int.Parse(Cache.GetStringProperty(Name + ".Port", "22"));
			PrivateKeyPath = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".KeyFile", ""));
			PrivateKeyPassword = JsonEncoder.DecodeString(Cache.GetStringProperty(Name + ".PrivateKeyPassword", ""));

			bool flag = false;
			// The stored settings are tried first without a dialog when both login and server are
			// present.
			if(Login.Length > 0 && ServerAddress.Length > 0) {
				flag = ConnectST();
			}
			if(!flag) {
				bool authorize;
				// After the dialog, one more attempt is made, and cancelling returns false.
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
				// The result is not checked; it only refreshes the space figures.
				IsOnline();
				SftpDirectory s = new SftpDirectory("/", null, this);
				if(!s.IsLoaded()) {
					return false;
				}
				Children.Add(s);
				return true;
			} catch(InvalidProgramException e) {
				// InvalidProgramException is passed on, and any other failure leaves Children null
				// with a false return.
				throw e;
			} catch {
				Children = null;
			}
			return false;
		}

		public override bool IsOnline() {
			try {
				// This uses the cached field directly, so with no open session the call throws and
				// false is returned. For example, 1000 blocks of 4096 bytes gives 4,096,000 bytes.
				SftpFileSystemInformation fs = sftpClient.GetStatus("/");
				SetTotalSpace((long)(fs.TotalBlocks * fs.BlockSize));
				Available = (long)(fs.AvailableBlocks * fs.BlockSize);
			} catch {
				return false;
			}
			return true;
		}

		public override bool ValidateToken(ProviderCapability Feature) {
			// True is returned only for the two capabilities below, and false for the five listed
			// and any other value.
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
