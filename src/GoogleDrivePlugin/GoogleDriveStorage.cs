// The Google Drive provider (missing from the first commit), worked out from its callers DriveFolder, DriveFile,
// DriveUploads.ResumableUploadStream and UploadHelper: OAuth2 tokens kept in the account, the v2 REST calls with their
// retries, quota, the roots (My Drive and one folder per owner of the items shared with me), capabilities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Accounts;
using Capabilities;
using CloudSearch;
using Folders;
using GoogleDrive;
using Hashing;
using Http;
using Logging;

namespace GoogleDrivePlugin
{
	public class GoogleDriveStorage : CloudDrive2
	{
		internal static string ClientId = "YOUR_CLIENT_ID";
		internal static string ClientSecret = "YOUR_CLIENT_SECRET";
		internal static string RedirectUri = "http://localhost";
		internal static string LoginScope = "https://www.googleapis.com/auth/drive";
		const string TokenUrl = "https://accounts.google.com/o/oauth2/token";
		const string ApiBase = "https://www.googleapis.com/drive/v";

		string accessToken = "";
		string refreshToken = "";
		DateTime tokenExpiry = DateTime.MinValue;
		string rootName;

		public GoogleDriveStorage()
		{
			Name = "GoogleDrive";
			// no Google Drive images in the first commit: blank ones, as the account dialogs and the file list need them
			SetThumbnail(new System.Drawing.Bitmap(16, 16));
			SetThumbnailLarge(new System.Drawing.Bitmap(32, 32));
			SetPreviewImage(new System.Drawing.Bitmap(48, 48));
		}

		internal static ArrayList AsArrayList(ArrayList list)
		{
			return list;
		}

		// The first owner of a shared item
		internal static string GetOwnerName(Dictionary<string, object> item)
		{
			if (item.ContainsKey("ownerNames"))
			{
				ArrayList owners = (ArrayList)item["ownerNames"];
				if (owners.Count > 0)
					return (string)owners[0];
			}
			return null;
		}

		// Seconds to wait before the given attempt: 1, 2, 4 ... up to 32
		internal static int GetRetryDelaySeconds(int attempt)
		{
			return 1 << Math.Min(Math.Max(attempt - 1, 0), 5);
		}

		// The error Google describes in the body ("error": {"errors": [{"reason"}], "message"}), or the WebException itself
		internal static Exception ParseGoogleError(WebException ex)
		{
			string body = JsonEncoder.ReadErrorBody(ex);
			try
			{
				Dictionary<string, object> error = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body)["error"];
				string message = error.ContainsKey("message") ? (string)error["message"] : "";
				if (error.ContainsKey("errors") && ((ArrayList)error["errors"]).Count > 0)
				{
					Dictionary<string, object> first = (Dictionary<string, object>)((ArrayList)error["errors"])[0];
					if (first.ContainsKey("reason"))
						message = first["reason"] + ": " + message;
				}
				return new Exception(ex.Message + ". " + message, ex);
			}
			catch
			{
				return ex;
			}
		}

		internal string GetValidAccessToken()
		{
			lock (this)
			{
				if (accessToken.Length > 0 && tokenExpiry > DateTime.Now.AddMinutes(1))
					return accessToken;
				if (refreshToken.Length == 0 || !RefreshToken())
					throw new WebException("Google Drive: the sign-in has expired", WebExceptionStatus.ProtocolError);
				return accessToken;
			}
		}

		bool RefreshToken()
		{
			try
			{
				using (WebClient wbClient = new WebClient())
				{
					AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Detail, Name + ", Login with refresh token...");
					wbClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					wbClient.Encoding = Encoding.UTF8;
					string result = wbClient.UploadString(TokenUrl, "client_id=" + ClientId + "&client_secret=" + ClientSecret + "&grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken));
					StoreTokens(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result));
				}
				return true;
			}
			catch (WebException ex)
			{
				AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error refreshing Google Drive token: " + ParseGoogleError(ex).Message);
				return false;
			}
		}

		// Keeps the tokens of a token answer in the account (a refresh answer may carry no new refresh token)
		void StoreTokens(Dictionary<string, object> answer)
		{
			accessToken = answer["access_token"].ToString();
			if (answer.ContainsKey("refresh_token"))
				refreshToken = answer["refresh_token"].ToString();
			tokenExpiry = DateTime.Now.AddSeconds(int.Parse(answer["expires_in"].ToString()));
			GetSession().SetProperty("GoogleDrive.AccessToken", JsonEncoder.EncodeString(accessToken), false);
			GetSession().SetProperty("GoogleDrive.ExpireTime", tokenExpiry, false);
			GetSession().SetProperty("GoogleDrive.RefreshToken", JsonEncoder.EncodeString(refreshToken), true);
		}

		internal string ApiGet(string url, bool absolute, string apiVer)
		{
			return SendApiRequest(url, "GET", null, absolute, apiVer);
		}

		// One REST call, relative to the API's base unless absolute; waits and tries again on 429 (Retry-After),
		// 403 "Rate Limit Exceeded", 500, 503 and time-outs, and takes a new token on 401
		internal string SendApiRequest(string url, string method, string body, bool absolute, string apiVer)
		{
			int attempt = 1;
			while (true)
			{
				try
				{
					using (WebClient wbClient = new WebClient())
					{
						wbClient.Encoding = Encoding.UTF8;
						wbClient.Headers.Add("Authorization", "Bearer " + GetValidAccessToken());
						string address = absolute ? url : ApiBase + apiVer + "/" + url;
						if (method == "GET")
							return wbClient.DownloadString(address);
						wbClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
						return wbClient.UploadString(address, method, body ?? "");
					}
				}
				catch (WebException ex)
				{
					HttpWebResponse response = ex.Response as HttpWebResponse;
					if (attempt > 15)
						throw ParseGoogleError(ex);
					attempt++;
					if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
					{
						lock (this)
							tokenExpiry = DateTime.MinValue;
						continue;
					}
					if (response != null && (int)response.StatusCode == 429)
					{
						string retryAfter = response.Headers["Retry-After"];
						Thread.Sleep(retryAfter != null ? int.Parse(retryAfter) * 1000 : GetRetryDelaySeconds(attempt) * 1000);
						continue;
					}
					if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
					{
						Exception error = ParseGoogleError(ex);
						if (!error.Message.Contains("Rate Limit Exceeded"))
							throw error;
						Thread.Sleep(GetRetryDelaySeconds(attempt) * 1000);
						continue;
					}
					if (ex.Status == WebExceptionStatus.Timeout || (response != null && (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable)))
					{
						Thread.Sleep(GetRetryDelaySeconds(attempt) * 1000);
						continue;
					}
					throw ParseGoogleError(ex);
				}
			}
		}

		public override AccountInfo OpenSession()
		{
			SetSession(new AccountInfo());
			GetSession().Provider = Name;
			if (Connect(GetSession()))
			{
				IsOnline();
				GetSession().Name = rootName;
				return GetSession();
			}
			return null;
		}

		public override bool Connect(AccountInfo account)
		{
			SetSession(account);
			accessToken = JsonEncoder.DecodeString(account.GetStringProperty("GoogleDrive.AccessToken", ""));
			tokenExpiry = (DateTime)account.GetOrAddProperty("GoogleDrive.ExpireTime", DateTime.MinValue);
			refreshToken = JsonEncoder.DecodeString(account.GetStringProperty("GoogleDrive.RefreshToken", ""));
			if (accessToken.Length > 0 && tokenExpiry > DateTime.Now.AddMinutes(1))
				return true;
			if (refreshToken.Length > 0 && RefreshToken())
				return true;
			return LoginWithBrowser();
		}

		// Sign-in on Google's page: once the user has allowed access, the page goes to the redirect address with the code
		bool LoginWithBrowser()
		{
			Dictionary<string, object> answer = null;
			UserInterface.Dialogs2.ShowBrowserDialog("https://accounts.google.com/o/oauth2/auth?client_id=" + ClientId + "&scope=" + HttpUtility.UrlEncode(LoginScope) + "&response_type=code&access_type=offline&prompt=consent&redirect_uri=" + RedirectUri, Name, 661, 670, (url) =>
			{
				try
				{
					if (!url.Contains("code="))
						return false;
					string code = HttpUtility.ParseQueryString(new Uri(url).Query)["code"];
					using (WebClient wbClient = new WebClient())
					{
						wbClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
						wbClient.Encoding = Encoding.UTF8;
						string result = wbClient.UploadString(TokenUrl, "client_id=" + ClientId + "&client_secret=" + ClientSecret + "&code=" + HttpUtility.UrlEncode(code) + "&redirect_uri=" + RedirectUri + "&grant_type=authorization_code");
						answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result);
					}
					return true;
				}
				catch (Exception ex)
				{
					AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error adding account: " + ex.Message);
					return false;
				}
			});
			if (answer == null || !answer.ContainsKey("access_token") || !answer.ContainsKey("refresh_token"))
				return false;
			StoreTokens(answer);
			return true;
		}

		public override void Disconnect(AccountInfo account)
		{
		}

		// GET about: the quota (total, used) and the user's name
		public override bool IsOnline()
		{
			try
			{
				Dictionary<string, object> about = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ApiGet("about?fields=quotaBytesTotal,quotaBytesUsed,name,user", false, "2"));
				long total = long.Parse(about["quotaBytesTotal"].ToString());
				SetTotalSpace(total);
				Available = total - long.Parse(about["quotaBytesUsed"].ToString());
				rootName = about.ContainsKey("name") ? (string)about["name"] : "Google Drive";
				return true;
			}
			catch (Exception ex)
			{
				AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error reading the Google Drive quota: " + ex.Message);
				return false;
			}
		}

		// My Drive, then one folder for each owner of the items shared with me
		public override bool Initialize()
		{
			try
			{
				Children = new List<Folder>();
				IsOnline();
				DriveFolder root = new DriveFolder("root", this);
				if (!root.IsLoaded())
					return false;
				Children.Add(root);
				string json = ApiGet("files?q=sharedWithMe and trashed=false&fields=items(ownerNames)&maxResults=1000&supportsAllDrives=true&includeItemsFromAllDrives=true", false, "2");
				List<string> owners = new List<string>();
				foreach (Dictionary<string, object> item in AsArrayList((ArrayList)new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(json)["items"]))
				{
					string owner = GetOwnerName(item);
					if (owner != null && !owners.Contains(owner))
					{
						owners.Add(owner);
						Children.Add(new DriveFolder("-Friend-" + owner, owner, this, owner + " Drive"));
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error loading Google Drive: " + ex.Message);
				return Children != null && Children.Count > 0;
			}
		}

		// One of the roots by its id
		internal Folder FindNodeById(string id)
		{
			return Children?.Find(folder => folder.Id == id);
		}

		public override bool ValidateToken(ProviderCapability capability)
		{
			switch (capability)
			{
				case ProviderCapability.Upload:
				case ProviderCapability.Download:
				case ProviderCapability.CreateFolder:
				case ProviderCapability.Delete:
				case ProviderCapability.Move:
				case ProviderCapability.Rename:
				case ProviderCapability.copy:
				case ProviderCapability.DownloadLink:
				case ProviderCapability.OpenInBrowser:
				case ProviderCapability.PlayMedia:
					return true;
				default:
					return false;
			}
		}

		// Files compare by their MD5
		public override List<HashAlgorithm> GetSharedItems()
		{
			return new List<HashAlgorithm>() { HashAlgorithm.Md5 };
		}
	}
}
