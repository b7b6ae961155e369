/*
 * Reads one metadata instance attached to a file or folder from a parsed JSON dictionary and
 * pushes edits back to Box as a JSON Patch. The constructor keeps the "$"-prefixed keys as
 * identity, parent and scope, and stores every other key except "editable" as an attribute.
 * ApplyChanges compares a new value set with those attributes, builds "add" and "remove"
 * operations, and sends them with a PUT through the owner's host provider.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SuccessResults;
namespace Metadata.Instances
{
	
	internal class MetadataInstance : Users.User
	{
		private string parent;
		private string scope;
		private Core.StorageNode owner;
		public string GetParent()
		{
			return this.parent;
		}
		protected void SetParent(string value)
		{
			this.parent = value;
		}
		public string GetScope()
		{
			return this.scope;
		}
		protected void SetScope(string value)
		{
			this.scope = value;
		}
		public MetadataInstance(Dictionary<string, object> json, Core.StorageNode owner)
		{
			this.owner = owner;
			this.SetAttributes(new Dictionary<string, object>());
			this.SetId(json["$template"] as string);
			this.Id = (json["$id"] as string);
			this.SetParent(json["$parent"] as string);
			this.SetScope(json["$scope"] as string);
			foreach (KeyValuePair<string, object> current in json)
			{
				// Keys starting with "$" are system fields and are already held in their own
				// members, so only user fields become attributes.
				if (!current.Key.StartsWith("$") && current.Key != "editable")
				{
					this.GetAttributes().Add(current.Key, current.Value);
				}
			}
		}
		public Results2.Result ApplyChanges(Dictionary<string, object> newValues)
		{
			bool flag = true;
			string text = "[";
			// flag stays true until the first operation is written, so commas go only between
			// operations.
			foreach (KeyValuePair<string, object> current in newValues)
			{
				if (current.Value != null)
				{
					string text2;
					if (current.Value is DateTime)
					{
						DateTime dateTime = (DateTime)current.Value;
						// The date is converted to local time, and zzz appends that offset, for
						// example +02:00, so the sent instant stays correct.
						dateTime = dateTime.ToLocalTime();
						text2 = Http.JsonEncoder.Quote(dateTime.ToString("yyyy-MM-ddTHH:mm:sszzz"));
					}
					else
					{
						if (current.Value is decimal)
						{
							decimal dec = (decimal)current.Value;
							// The default ToString can use the current culture's separator, so 3,5
							// becomes 3.5 to keep the JSON number valid.
							text2 = dec.ToString().Replace(",", ".");
						}
						else
						{
							if (!(current.Value is string))
							{
								// Values that are not DateTime, decimal or string are skipped
								// without touching flag, so no stray comma appears.
								continue;
							}
							text2 = Http.JsonEncoder.Quote((string)current.Value);
						}
					}
					if (!flag)
					{
						text += ",";
					}
					text = text + "{\"op\": \"add\", \"path\":" + Http.JsonEncoder.Quote("/" + current.Key) + ", \"value\": " + text2 + "}";
					flag = false;
				}
			}
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, object> current2 in this.GetAttributes())
			{
				// A key sent with a null value counts as present, so it gets neither an add nor a
				// remove.
				if (!newValues.ContainsKey(current2.Key))
				{
					list.Add(current2.Key);
				}
			}
			foreach (string current3 in list)
			{
				if (!flag)
				{
					text += ",";
				}
				text = text + "{\"op\": \"remove\", \"path\":" + Http.JsonEncoder.Quote("/" + current3) + "}";
				flag = false;
			}
			text += "]";
			// No operations means no request is made, and success is returned.
			if (text == "[]")
			{
				return new SuccessResult();
			}
			// The owner's type picks the files or folders endpoint.
			string text3 = ((object)this.owner is FileSystem.FileEntry) ? "files" : "folders";
			string urlAddress = string.Concat(new object[]
			{
				"https://api.box.com/2.0/",
				text3,
				"/",
				this.owner.Id,
				"/metadata/",
				this.GetScope(),
				"/",
				this.GetId()
			});
			Results2.Result result;
			try
			{
				using (WebClient webClient = new WebClient())
				{
					webClient.Headers.Add("Authorization", "Bearer " + ((object)this.owner.GetHost() as BoxStorage.BoxProvider).GetAccessToken());
					webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json-patch+json");
					((object)this.owner.GetHost() as BoxStorage.BoxProvider).SendRequest(webClient, urlAddress, "PUT", text);
				}
			}
			catch (Exception ex)
			{
				if (ex is WebException)
				{
					// Web errors are turned into the API's error message, and any failure is
					// returned as a FailureResult instead of being thrown.
					ex = BoxStorage.BoxProvider.ParseApiError(ex as WebException);
				}
				result = new Errors.FailureResult(ex.Message);
				return result;
			}
			return new SuccessResult();
		}
	}
}
