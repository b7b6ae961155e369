/*
 * Describes a metadata template as a folder whose items are field descriptors built from the JSON
 * "fields" array. The parameterless constructor gives a default "Custom Metadata" template with
 * key "properties" but sets no items or scope itself.
 */
using System.Collections;
using System.Collections.Generic;
namespace Metadata.Templates
{
	internal class MetadataTemplate : Folders2.Folder
	{
		private bool hidden;
		private string key;
		private string scope;
		public bool Hidden
		{
			get
			{
				return this.hidden;
			}
			private set
			{
				this.hidden = value;
			}
		}
		public string Key
		{
			get
			{
				return this.key;
			}
			private set
			{
				this.key = value;
			}
		}
		public MetadataTemplate(Dictionary<string, object> json)
		{
			this.SetItems(new List<ItemMetadata.ItemDescriptor>());
			this.Name = (json["displayName"] as string);
			// This cast throws if "hidden" is missing or not a boolean.
			this.Hidden = (bool)json["hidden"];
			this.Key = (json["templateKey"] as string);
			this.SetScope(json["scope"] as string);
			// Each entry in "fields" must be a dictionary, or the cast below throws.
			foreach (object current in BoxStorage.BoxProvider.AsArrayList((ArrayList)json["fields"]))
			{
				BoxMetadata.BoxMetadataField item = new BoxMetadata.BoxMetadataField((Dictionary<string, object>)current);
				this.GetItems().Add((ItemMetadata.ItemDescriptor)item);
			}
		}
		public MetadataTemplate()
		{
			this.Name = "Custom Metadata";
			this.Key = "properties";
		}
		public string GetScope()
		{
			return this.scope;
		}
		private void SetScope(string value)
		{
			this.scope = value;
		}
	}
}
