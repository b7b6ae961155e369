/*
 * Represents one remote file, built from a JSON property dictionary returned by the cloud API, and
 * carries out file operations through the host provider's CallApi. Each operation posts form-style
 * data such as "fileid=…" and, where the response has a "metadata" object, re-applies it through
 * ApplyProperties so the cached name, id, parent id, dates and size follow the server. Move and
 * copy also update the cached file lists of the folders involved. Failures come back as false, a
 * FailureResult carrying the exception message, an empty string or null, depending on the member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using Core;
using Download2;
using Errors;
using FileSystem;
using Folders;
using Hashing;
using Identity;
using PCloudPlugin;
using PCloudDownloads;
using PCloudFolders;
using Results2;

namespace PCloudFiles
{
	internal class PCloudFile : FileEntry
	{
		internal Dictionary<string, object> GetDetailsInternal()
		{
			return this.details;
		}

		/// <summary>
		/// Keeps the given folder as the parent and takes the host from it, so the folder must not
		/// be null.
		/// </summary>
		public PCloudFile(Dictionary<string, object> properties, Folder folder)
		{
			this.parentFolder2 = folder;
			this.SetHost(folder.GetHost());
			this.ApplyProperties(properties);
		}

		/// <summary>
		/// Used when no parent folder object is at hand; GetDisplayPath can later build one from
		/// the stored parent id.
		/// </summary>
		public PCloudFile(Dictionary<string, object> properties, PCloudProvider client)
		{
			this.parentFolder2 = null;
			this.SetHost(client);
			this.ApplyProperties(properties);
		}

		public override void CopyFrom(StorageNode source)
		{
			base.CopyFrom(source);
			// The source must be a PCloudFile, or the cast yields null and the call throws; the
			// source's dictionary is assigned by reference, so both entries share one details
			// dictionary.
			this.details = (source as PCloudFile).GetDetailsInternal();
		}

		public override string GetDisplayPath()
		{
			// GetName holds the parent folder id set in ApplyProperties, so a missing parent is
			// created lazily from that id and kept for later calls.
			if (this.parentFolder2 == null && this.GetName() != null)
			{
				this.parentFolder2 = new PCloudFolder(this.GetName(), (PCloudProvider)this.GetHost());
			}
			if (this.parentFolder2 != null)
			{
				return this.parentFolder2.GetDisplayPath() + "/" + this.Name;
			}
			return this.Name;
		}

		public override Dictionary<string, object> GetDetails()
		{
			return this.details;
		}

		/// <summary>
		/// Keeps the whole dictionary as details, so every key the server sent stays reachable
		/// through GetDetails; "name" and "fileid" must be present or the indexer throws.
		/// </summary>
		private void ApplyProperties(Dictionary<string, object> properties)
		{
			this.details = properties;
			this.Name = (string)properties["name"];
			this.Id = Convert.ToString(properties["fileid"]);
			if (properties.ContainsKey("parentfolderid") && properties["parentfolderid"] != null)
			{
				// The parent folder id is stored through SetName, and a null or absent id clears
				// it.
				this.SetName(Convert.ToString(properties["parentfolderid"]));
			}
			else
			{
				this.SetName(null);
			}
			if (properties.ContainsKey("created") && properties.ContainsKey("modified"))
			{
				DateTime date;
				// On a parse failure TryParse leaves date at DateTime.MinValue, which is then
				// stored; both dates are set only when both keys exist.
				DateTime.TryParse((string)properties["created"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
				this.SetCreatedAt(date);
				DateTime.TryParse((string)properties["modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
				this.SetModifiedAt(date);
			}
			if (properties.ContainsKey("size"))
			{
				// Size goes through ToString because the deserializer may hand back an int, a long
				// or another numeric type.
				this.Size = long.Parse(properties["size"].ToString());
			}
		}

		public override Result Rename(string newName)
		{
			// Without a parent folder object nothing is sent, and the bool converts to a failed
			// Result.
			if (this.parentFolder2 == null)
			{
				return false;
			}
			Result result;
			try
			{
				string data = string.Concat(new string[]
				{
					"fileid=",
					this.Id,
					"&toname=",
					HttpUtility.UrlEncode(newName)
				});
				string json = (this.GetHost() as PCloudProvider).CallApi("renamefile", data);
				// The "metadata" object of the response replaces this entry's properties, so the
				// new name comes from the server's answer.
				this.ApplyProperties((Dictionary<string, object>)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json)["metadata"]);
				result = true;
			}
			catch (Exception ex)
			{
				result = new FailureResult(ex.Message);
			}
			return result;
		}

		public override bool IsChangedBetween(DateTime from, DateTime to)
		{
			return false;
		}

		public override Result Delete()
		{
			if (this.parentFolder2 == null)
			{
				return false;
			}
			Result result;
			using (System.Net.WebClient webClient = new System.Net.WebClient())
			{
				try
				{
					string data = "fileid=" + this.Id;
					string text = (this.GetHost() as PCloudProvider).CallApi("deletefile", data);
					// Success is judged by the raw response text containing a zero result code,
					// not by parsing the JSON.
					if (!text.Contains("result\": 0"))
					{
						result = false;
					}
					else
					{
						if (this.parentFolder2 != null && this.parentFolder2.GetFiles() != null)
						{
							this.parentFolder2.GetFiles().Remove(this);
						}
						result = true;
					}
				}
				catch (Exception ex)
				{
					result = new FailureResult(ex.Message);
				}
			}
			return result;
		}

		public override Result MoveTo(Folder target)
		{
			// Moving into the current parent folder is refused before any call is made.
			if (target == this.GetParentFolder())
			{
				return false;
			}
			Result result;
			try
			{
				string data = "fileid=" + this.Id + "&tofolderid=" + target.Id;
				// A move is sent as a rename with a target folder id instead of a new name.
				string json = (this.GetHost() as PCloudProvider).CallApi("renamefile", data);
				Dictionary<string, object> properties = (Dictionary<string, object>)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json)["metadata"];
				this.ApplyProperties(properties);
				// Removes this entry from the old folder's cached list and adds it to the
				// target's, skipping either step when that folder has no list loaded.
				if (this.parentFolder2 != null && this.parentFolder2.GetFiles() != null)
				{
					this.parentFolder2.GetFiles().Remove(this);
				}
				this.parentFolder2 = target;
				if (target.GetFiles() != null)
				{
					target.GetFiles().Add(this);
				}
				result = true;
			}
			catch (Exception ex)
			{
				result = new FailureResult(ex.Message);
			}
			return result;
		}

		public override Result CopyTo(Folder target)
		{
			if (target == this.GetParentFolder())
			{
				return false;
			}
			Result result;
			try
			{
				string data = "fileid=" + this.Id + "&tofolderid=" + target.Id;
				string json = (this.GetHost() as PCloudProvider).CallApi("copyfile", data);
				// The copy is a new entry built from the response metadata, with the target as its
				// parent; this entry is left unchanged.
				PCloudFile value = new PCloudFile((Dictionary<string, object>)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json)["metadata"], target);
				if (target.GetFiles() != null)
				{
					target.GetFiles().Add(value);
				}
				result = true;
			}
			catch (Exception ex)
			{
				result = new FailureResult(ex.Message);
			}
			return result;
		}

		public override StreamTransfer OpenStream(ref string fileid)
		{
			return new CloudContentWriter(this);
		}

		/// <summary>
		/// Only a successful download is cached, so after a failure that returns null the next call
		/// tries again.
		/// </summary>
		public override byte[] GetContent()
		{
			if (this.thumbnail != null)
			{
				return this.thumbnail;
			}
			byte[] result;
			try
			{
				using (System.Net.WebClient webClient = new System.Net.WebClient())
				{
					this.thumbnail = webClient.DownloadData("https://api.pcloud.com/getthumb?fileid=" + this.Id + "&size=256x256&" + (this.GetHost() as PCloudProvider).GetAuthQuery());
					result = this.thumbnail;
				}
			}
			catch
			{
				result = null;
			}
			return result;
		}

		public override void Save()
		{
		}

		public override string GetMimeType()
		{
			try
			{
				string data = "fileid=" + this.Id;
				string json = (this.GetHost() as PCloudProvider).CallApi("getfilelink", data);
				Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json);
				string arg = dictionary["path"] as string;
				ArrayList arrayList = PCloudProvider.AsArrayList((ArrayList)dictionary["hosts"]);
				return "https://" + arrayList[0] + arg;
			}
			catch
			{
			}
			return "";
		}

		public override string GetDisplayName()
		{
			try
			{
				string data = "fileid=" + this.Id;
				// Returns the "link" value of the public-link response, or "" if the call or
				// parsing fails.
				string json = (this.GetHost() as PCloudProvider).CallApi("getfilepublink", data);
				return new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json)["link"] as string;
			}
			catch
			{
			}
			return "";
		}

		/// <summary>
		/// Writes "sha1" and "md5" into details, which may be shared with other entries; any
		/// failure is swallowed, leaving the keys absent.
		/// </summary>
		private void LoadChecksums()
		{
			try
			{
				string data = "fileid=" + this.Id;
				string json = (this.GetHost() as PCloudProvider).CallApi("checksumfile", data);
				Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Deserialize<Dictionary<string, object>>(json);
				string str = dictionary["sha1"] as string;
				string value = dictionary["md5"] as string;
				this.details["sha1"] = str;
				this.details["md5"] = value;
			}
			catch
			{
			}
		}

		public override ScopedKey GetKeyForScope(HashAlgorithm type)
		{
			// Checksums are fetched only while "sha1" is missing, so a failed fetch is retried on
			// each later call.
			if (!this.details.ContainsKey("sha1"))
			{
				this.LoadChecksums();
			}
			if (type == HashAlgorithm.SHA1 && this.details.ContainsKey("sha1"))
			{
				return new ScopedKey(HashAlgorithm.SHA1, this.details["sha1"] as string);
			}
			if (type == HashAlgorithm.MD5 && this.details.ContainsKey("md5"))
			{
				return new ScopedKey(HashAlgorithm.MD5, this.details["md5"] as string);
			}
			// Algorithms other than SHA1 and MD5, or hashes the server did not supply, give null.
			return null;
		}

		private Dictionary<string, object> details;

		private byte[] thumbnail;
	}
}
