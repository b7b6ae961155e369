using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudClientOneDriveForBusiness.Properties;
using CloudProviders;
using Collaborators;
using Collaborators2;
using Core;
using Errors;
using Folders;
using Http;
using OneDriveForBusinessClient;
using SuccessResults;
using Results2;
using VersionHistory;

namespace SharePointPlugin
{
	[Note("SharePoint")]
	[Tag("SharePoint plugin")]
	public class SharePointCloud : OneDriveBusinessProvider
	{
		public SharePointCloud()
		{
			scopeBasic = scopeSites;
			base.Name = "SharePoint";
			SetThumbnail(Resources.FaviconSharePointSmall());
			SetThumbnailLarge(Resources.FaviconSharePoint32());
			SetPreviewImage(Resources.FaviconSharePoint48());
			useV2Auth = true;
		}

		private Dictionary<string, string> GetDrives()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			try
			{
				Dictionary<string, string> sites = new Dictionary<string, string>();
				long largestTotal = 0L;
				long available = 0L;
				foreach (Dictionary<string, object> item in ToArrayList((ArrayList)GetJsonObject("/sites", "search=*")["value"]))
				{
					sites.Add((string)item["id"], (string)item["displayName"]);
				}
				foreach (KeyValuePair<string, string> site in sites)
				{
					foreach (Dictionary<string, object> drive in ToArrayList((ArrayList)GetJsonObject("/sites/" + site.Key + "/drives", "")["value"]))
					{
						string key = (string)drive["id"];
						string text = (string)drive["name"];
						if (dictionary.ContainsValue(text))
						{
							text += $"-{site.Value}";
						}
						dictionary.Add(key, text);
						Dictionary<string, object> quota = (Dictionary<string, object>)drive["quota"];
						long total = long.Parse(quota["total"].ToString());
						long remaining = long.Parse(quota["remaining"].ToString());
						if (total > largestTotal)
						{
							largestTotal = total;
							available = remaining;
						}
					}
				}
				Available = available;
				SetTotalSpace(largestTotal);
			}
			catch
			{
			}
			return dictionary;
		}

		public override bool Initialize()
		{
			try
			{
				LoadUserInfo();
				Children = new List<Folder>();
				foreach (KeyValuePair<string, string> item in GetDrives())
				{
					OneDriveStorage2.OneDriveItem drive = new OneDriveStorage2.OneDriveItem("root", item.Value, this, item.Key);
					if (drive.IsLoaded())
					{
						Children.Add(drive);
					}
				}
				return Children.Count > 0;
			}
			catch
			{
				Children = null;
				return false;
			}
		}

		private bool LoadUserInfo()
		{
			try
			{
				Dictionary<string, object> dictionary = GetJsonObject("/me", "");
				userName = (string)dictionary["displayName"];
				UserId = (string)dictionary["id"];
				if (string.IsNullOrEmpty(userName))
				{
					userName = "SharePoint";
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		public override bool IsOnline()
		{
			return LoadUserInfo() && GetDrives().Count > 0;
		}

		public override bool ValidateToken(ProviderCapability capability)
		{
			switch (capability)
			{
			default:
				return false;
			case ProviderCapability.ReadPermission:
			case ProviderCapability.WritePermission:
			case ProviderCapability.DeletePermission:
			case ProviderCapability.ShareLink:
			case ProviderCapability.VersionControl:
				return true;
			case ProviderCapability.CommentPermission:
				return false;
			}
		}

		internal override Folder FindItemById(string driveId)
		{
			foreach (Folder item in Children)
			{
				if ((item as OneDriveStorage2.OneDriveItem).GetDriveId() == driveId)
				{
					return item;
				}
			}
			return null;
		}

		public override void Search(ResultsNotifier notifier)
		{
			List<StorageNode> list = new List<StorageNode>();
			try
			{
				ArrayList arrayList = new ArrayList();
				string query = (notifier.Text ?? "").Replace("'", "''");
				foreach (Folder item in Children)
				{
					ArrayList collection = ToArrayList((ArrayList)GetJsonObject("/drives/" + (item as OneDriveStorage2.OneDriveItem).GetDriveId() + "/root/search(q='" + Uri.EscapeDataString(query) + "')", "")["value"]);
					arrayList.AddRange(collection);
				}
				foreach (Dictionary<string, object> item2 in arrayList)
				{
					if (item2.ContainsKey("folder"))
					{
						OneDriveStorage2.OneDriveItem folder = new OneDriveStorage2.OneDriveItem(item2, this);
						if (folder.Name.ToLower().Contains(notifier.LowerText()))
						{
							list.Add(folder);
						}
						continue;
					}
					OneDriveItems.OneDriveItem file = new OneDriveItems.OneDriveItem(item2, this);
					if (file.Name.ToLower().Contains(notifier.LowerText()))
					{
						list.Add(file);
					}
				}
			}
			catch
			{
			}
			notifier.RaiseResultsReady(list, true);
		}

		public override List<CloudProvider> GetRevisions()
		{
			List<CloudProvider> list = new List<CloudProvider>();
			List<CloudProvider> list2 = list;
			CollaboratorsProvider collaboratorsProvider = new CollaboratorsProvider();
			collaboratorsProvider.SetIcon(Configuration2.Localizer.GetInstance()["SHARE"] + "...");
			list2.Add(collaboratorsProvider);
			list.Add(new VersionHistoryProvider());
			return list;
		}

		public override Result ShouldInclude(StorageNode node)
		{
			try
			{
				string data = GetResponseText((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions", "");
				ArrayList arrayList = ToArrayList((ArrayList)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(data)["value"]);
				List<Collaborator> list = new List<Collaborator>();
				foreach (object item in arrayList)
				{
					OneDriveForBusiness.Collaborator permission = new OneDriveForBusiness.Collaborator((Dictionary<string, object>)item);
					if (permission.Id != null)
					{
						list.Add(permission);
					}
				}
				SuccessResult result = new SuccessResult();
				result.SetData(list);
				return result;
			}
			catch (Exception ex)
			{
				return new FailureResult(ex.Message);
			}
		}

		public override Result ShouldInclude(StorageNode node, Collaborator collaborator, string role)
		{
			try
			{
				SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions/" + collaborator.Id, "{\"roles\": [\"" + role + "\"]}", "PATCH");
				return new SuccessResult();
			}
			catch (Exception ex)
			{
				return new FailureResult(ex.Message);
			}
		}

		public override Result MatchesPattern(StorageNode node, string email, string role)
		{
			try
			{
				string body = "{\"recipients\": [ { \"email\": " + new JavaScriptSerializer().Serialize(email) + " }], \"message\": \"\", \"requireSignIn\": true, \"sendInvitation\": true, \"roles\": [ \"" + role + "\" ] }";
				SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/invite", body, "POST");
				return new SuccessResult();
			}
			catch (Exception ex)
			{
				return new FailureResult(ex.Message);
			}
		}

		public override Result ShouldInclude(StorageNode node, Collaborator collaborator)
		{
			try
			{
				SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions/" + collaborator.Id, "", "DELETE");
				return new SuccessResult();
			}
			catch (Exception ex)
			{
				return new FailureResult(ex.Message);
			}
		}
	}
}
