/*
 * Wraps one Google Drive folder as a node in the app's folder tree and keeps it in step with the
 * Drive v2 REST API. Constructors and the REST replies all pass through EnrichWithData, which
 * fills name, id, parent id, dates, size, sharing flag and links. IsLoaded lists the children page
 * by page and turns each reply item into a DriveFolder or DriveFile through PopulateFolderOrFile,
 * then merges them into the tree. Rename, MoveTo, CreateFolder and Delete send one request and
 * then patch the local tree to match. Every call goes through the GoogleDriveStorage host, so
 * SetHost must run before any request.
 */
using System; 
using System.Collections; 
using System.Collections.Generic; 
using System.Linq; 
using System.Web;
using System.Web.Script.Serialization; 
using System.IO; 
using System.Diagnostics;
using Core;
using Errors;
using FileSystem;
using Folders;
using GoogleDrive2;
using GoogleDrivePlugin;
using DriveUploads;
using Logging;
using SuccessResults;
using Results2;
using Transfers2;

namespace GoogleDrive {
/// <summary>
/// Besides Name, the node keeps a second value through SetName/GetName, which EnrichWithData fills
/// with the id of the first parent; GetDisplayPath and the naming rules depend on it.
/// </summary>
internal class DriveFolder : Folder { 
    /// <summary>
    /// Used to suffix root folder names, to name the shared-items root, and to pick which shared
    /// items belong to this node.
    /// </summary>
    private string ownerName;

	private string alternate;
	private string webContent;
	private bool shared = false;
	/// <summary>
	/// Starts at MinValue so that IsLoaded's age check fetches details on the first listing, unless
	/// EnrichWithData has already stamped it.
	/// </summary>
	private DateTime lastRefreshed = DateTime.MinValue;

	public string WebContentLink() { return webContent; }
	public string AlternateLink() { return alternate; }
	public string OwnerName() { return ownerName; }
	internal DateTime LastRefreshed() {  return lastRefreshed; } 
	public override bool IsShared() { return shared; }
	
	/// <summary>
	/// Precondition: other must be a DriveFolder, since each field is read through an as-cast.
	/// </summary>
	public override void CopyFrom(StorageNode other)
	{
		shared = (other as DriveFolder).IsShared();
		alternate = (other as DriveFolder).AlternateLink();
		webContent = (other as DriveFolder).WebContentLink();
		lastRefreshed = (other as DriveFolder).LastRefreshed();
		ownerName = (other as DriveFolder).OwnerName();
	}
	
	/// <summary>
	/// Builds the node with no request; the caller supplies the owner and, optionally, the name.
	/// </summary>
	public DriveFolder (string id, string owner, GoogleDriveStorage drive, string name = null)
	{
		parentFolder2 = null;
		SetHost (drive);
		Id = id;
		ownerName = owner;
		if (name != null)
		    Name = name;

	}

	/// <summary>
	/// Fetches the folder's own details at once; any failure is swallowed, leaving a node with only
	/// Id and host set.
	/// </summary>
	public DriveFolder (string id, GoogleDriveStorage drive) {
		parentFolder2 = null;
		SetHost(drive);
		Id = id;
		try {
			LoadDetails ();
		} catch {
			
		}

	}
	
	
	/// <summary>
	/// The host is taken from the parent, so the parent must be a DriveFolder.
	/// </summary>
	public DriveFolder (Dictionary <string, object> properties, Folder parent) {
		parentFolder2 = parent;
		SetHost(((DriveFolder)parent).GetHost());
		EnrichWithData (properties);
	}

	public DriveFolder (Dictionary <string, object> properties, GoogleDriveStorage drive) {
		parentFolder2 = null;
		SetHost(drive);
		EnrichWithData (properties);
	}

	/// <summary>
	/// Builds the path by recursing through parents, joining names with "/".
	/// </summary>
	public override string GetDisplayPath ()
	{
		// GetName here is the parent id; the parent is created through the fetching constructor,
		// so each missing level costs one request, climbing until a folder without a parent id is
		// reached.
		if (parentFolder2 == null && GetName() != null) {
			parentFolder2 = new DriveFolder (GetName (), (GoogleDriveStorage)GetHost ());
		}
		if (parentFolder2 != null) {
			return parentFolder2.GetDisplayPath () + "/" + Name;
		}
		if (GetName () == null || GetName ().Length == 0)
		{
			// With no parent id, the host's node for this Id is taken as the parent and its Id
			// stored as the parent id.
			Folder rootParent = ((GoogleDriveStorage)GetHost()).FindNodeById(Id);
			if (rootParent != null) {
				SetName(rootParent.Id);
				parentFolder2 = rootParent;
				return rootParent.Name + "/" + Name;
			}
		}
		return Name;
	}

	// apply the item properties of a REST response: name, parent, dates
	void EnrichWithData (Dictionary <string, object> data)
	{
		// Stamped on every reply so IsLoaded's age check knows the details are fresh.
		lastRefreshed = DateTime.Now;
		alternate = DriveFile.GetStringProperty ("alternateLink", data);
		webContent = DriveFile.GetStringProperty ("webContentLink", data);
		Name = (string)data ["title"];
		Id = (string)data ["id"];

		if (data.ContainsKey("parents")) 
		{
			// Only the first parent is kept; later parents of a multi-parent item are ignored.
			var parentLinks = GoogleDriveStorage.AsArrayList((ArrayList)data ["parents"]);
			if (parentLinks.Count > 0)
			{
				var existParent = (Dictionary <string, object>)parentLinks[0];
				SetName ((string)existParent["id"]);
			}
		}
		DateTime date;
		// RoundtripKind keeps the UTC kind of strings ending in "Z"; if parsing fails, date stays
		// at default(DateTime).
		DateTime.TryParse((string) data ["createdDate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
		SetCreatedAt(date); 

		DateTime.TryParse((string) data ["modifiedDate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
		SetModifiedAt(date); 
		if (data.ContainsKey("fileSize"))
		    Size = long.Parse(data["fileSize"].ToString());
		
		// A reply without "shared" leaves the flag as it was.
		if (data.ContainsKey("shared"))
		    bool.TryParse(data["shared"].ToString(), out shared);

		// No parent id means a top-level folder; with an owner, "Photos" owned by "team" becomes
		// "Photos [team]" and the host lookup is skipped.
		if (GetName () == null || GetName ().Length == 0)
		{
			if (ownerName != null) {
				Name = Name + " [" + ownerName + "]";
				return;
			}
			var knownParent = ((GoogleDriveStorage)GetHost()).FindNodeById (Id);
			if (knownParent != null) {
				Name = knownParent.Name;
			}
		}
	}

	// GET files/{id} with the folder's own fields
	void LoadDetails ()
	{
		var did = Id;

		// Asks only for the fields EnrichWithData reads, so the reply stays small.
		var json = ((GoogleDriveStorage)GetHost()).ApiGet ("files/"+did+"?fields=title,id,parents,createdDate,modifiedDate,fileSize,shared,alternateLink,webContentLink&supportsAllDrives=true", false, "2");
		var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
		Dictionary<string, object> list = serializer.Deserialize<Dictionary<string, object>>(json);
		EnrichWithData(list);
	}

	/// Create a client folder or file for one REST response element
	void PopulateFolderOrFile (Dictionary<string, object> folderOrFile, List<Folder> folders = null, List<FileEntry> files = null)
	{
		if (folders == null)
			folders = GetSubFolders();
		
		if (files == null)
			files = GetFiles();
		
		// The folder mime type decides between a DriveFolder and a DriveFile; either way, items
		// whose labels mark them trashed are dropped.
		if ((string)folderOrFile ["mimeType"] == "application/vnd.google-apps.folder") {
			if (!folderOrFile.Any (keyValue => keyValue.Key == "labels" && (bool) ((Dictionary<string, object>) keyValue.Value) ["trashed"] == true)) {
				DriveFolder subFolder = new DriveFolder (folderOrFile, this);
				folders.Add (subFolder);
			}
		} else { 
			if (!folderOrFile.Any (keyValue => keyValue.Key == "labels" && (bool) ((Dictionary<string, object>) keyValue.Value) ["trashed"] == true)) {
				DriveFile gdriveFile = new DriveFile((Dictionary<string, object>)folderOrFile, this);
				files.Add (gdriveFile);
			}
		}
	}

	/// Populate subfolders structures from service response
	void PopulateFoldersAndFiles (ArrayList al)
	{
		// Fresh lists are filled and then merged, so existing nodes are reconciled rather than
		// replaced wholesale.
		var folders = new List<Folder> ();
		var files = new List<FileEntry> ();
		foreach (Dictionary<string, object> folderOrFile in al) {
			this.PopulateFolderOrFile (folderOrFile, folders, files);
		}
		MergeSubFolders (folders);
		MergeFiles (files);
	}

	// GET "www.googleapis.com/drive/v2/files?q=sharedWithMe and trashed=false" 
	bool ListSharedItems ()
	{
		// The shared root's display name comes from the owner, e.g. owner "team" gives "team
		// Drive".
		Name = ownerName + " Drive";
		var folders = new List<Folder>();
		var files = new List<FileEntry>();
		var json = "";
		try 
		{
			const string q = "&fields=nextLink,items(ownerNames,title,id,downloadUrl,thumbnailLink,md5Checksum,exportLinks,parents,mimeType,labels,createdDate,modifiedDate,fileSize,shared,alternateLink,webContentLink)";
		 
		    json = ((GoogleDriveStorage)GetHost()).ApiGet("files?q=sharedWithMe and trashed=false"+q, false, "2");
			var serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = Int32.MaxValue;
			Dictionary<string, object> list = serializer.Deserialize<Dictionary<string, object>>(json);
			ArrayList al = GoogleDriveStorage.AsArrayList((ArrayList)list["items"]);
			// follow "nextLink" as the folder listing does
			while (list.ContainsKey("nextLink"))
			{
				// Continuation pages are fetched with nextLink as given, passing true where the
				// first page used a relative path with false.
				list = serializer.Deserialize<Dictionary<string, object>>(((GoogleDriveStorage)GetHost()).ApiGet(list["nextLink"] as string, true, "2"));
				al.AddRange(GoogleDriveStorage.AsArrayList((ArrayList)list["items"]));
			}

			foreach (Dictionary <string, object> folderOrFile in al)
			{
				// Of all items shared with the user, only those whose owner matches this node's
				// owner become children.
				if (GoogleDriveStorage.GetOwnerName(folderOrFile) == ownerName) 
				{
					this.PopulateFolderOrFile(folderOrFile, folders, files);
				}
			}
		} catch(Exception) {
			
			// On any failure nothing is merged, so the previous listing stays in place.
			return false;
		}

		MergeSubFolders (folders);
		MergeFiles (files);
		return true;
	}

	// GET "www.googleapis.com/drive/v2/files?q='Folder ID GUID'+in+parents+and+trashed=false&supportsAllDrives=true&includeItemsFromAllDrives=true"
	public override bool IsLoaded()
	{
		// Ids starting with "-Friend-" stand for another user's shared items rather than a real
		// Drive folder.
		if (Id.StartsWith("-Friend-")) {
			return ListSharedItems();
		}

		var json = "";
		try
		{
		// Details are refetched once they are more than 30 minutes 10 seconds old; stamped at
		// 10:00:00, a call at 10:30:05 skips the refetch and one at 10:30:11 does it.
		if (lastRefreshed < DateTime.Now - new TimeSpan(0, 30, 10))
		{
			this.LoadDetails();
		}
		const string q = "&fields=nextLink,items(title,id,downloadUrl,thumbnailLink,md5Checksum,exportLinks,parents,mimeType,labels,createdDate,modifiedDate,fileSize,shared,alternateLink,webContentLink)";
			
		 
		// Lists direct children that are not trashed, up to 1000 per page, including items on
		// shared drives.
		json = ((GoogleDriveStorage)GetHost()).ApiGet("files?q='" + Id + "'+in+parents+and+trashed=false" + q + "&maxResults=1000&supportsAllDrives=true&includeItemsFromAllDrives=true", false, "2");
		var serializer = new JavaScriptSerializer {MaxJsonLength = Int32.MaxValue};
		Dictionary<string, object> list = serializer.Deserialize<Dictionary<string, object>>(json);
		if (!list.ContainsKey("items"))
		{
			SetSubFolders(new List<Folder>());
			SetFiles(new List<FileEntry>());
		}
		ArrayList al = GoogleDriveStorage.AsArrayList ((ArrayList)list["items"]);
		// A failure while following pages returns false before anything is merged.
		try 
		{
			// follow "nextLink" to append the subsequent pages to "al" until it no longer exists
			while(list.ContainsKey("nextLink"))
			{
				var pageLink = list["nextLink"] as string;
				json =((GoogleDriveStorage)GetHost()).ApiGet(pageLink, true, "2");
				list = serializer.Deserialize<Dictionary<string, object>>(json);
				var pageAl = GoogleDriveStorage.AsArrayList((ArrayList)list["items"]);
				al.AddRange(pageAl);
			}
		}
		catch { return false; }

		// Children are merged only after every page has been collected.
		PopulateFoldersAndFiles (al);
		} catch(Exception ex) {
			// Errors are logged at status level and reported as false instead of being thrown.
			AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing Google Drive folder " + (Name!=null ? Name : "") + ": " + ex.Message);
			return false;
		}
		return true;
	}

	// simple rename via PUT
	// PUT https://www.googleapis.com/drive/v2/files/fileId?supportsAllDrives=true
	public override Result Rename(string name)
	{
		// A folder without a known parent object is treated as a root and cannot be renamed.
		if (parentFolder2 == null)			
			return false;

		try {
			// The name is escaped for JSON, so a name with a quote like a"b is sent as a\"b.
			var body = String.Format (@"{{""title"": ""{0}""}}", HttpUtility.JavaScriptStringEncode (name));
			string response = ((GoogleDriveStorage)GetHost()).SendApiRequest ("files/" + Id + "?supportsAllDrives=true", "PUT", body, false, "2");			
			var serializer = new JavaScriptSerializer {MaxJsonLength = Int32.MaxValue};
			Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>> (response);
			// The server's reply is applied, so the local name matches what Drive stored.
			EnrichWithData (data);
			return true;
		}
		catch (Exception e) { 
			return new FailureResult(e.Message);
		}	
	}

	// move via PUT with the new parent
	// PUT https://www.googleapis.com/drive/v2/files/fileId?supportsAllDrives=true
	public override Result MoveTo(Folder parent)
	{
		if (parentFolder2 == null) {
			return false;
		}
		// Moving into the current parent is rejected without a request.
		if (parent == GetParentFolder())			
			return false;

		try {
			// The parents array holds only the new parent, so Drive replaces every old parent with
			// it.
			var body = String.Format (@"{{""parents"": [{{""id"":""{0}""}}] }}", parent.Id);
			string response = ((GoogleDriveStorage)GetHost()).SendApiRequest ("files/" + Id + "?supportsAllDrives=true", "PUT", body, false, "2");			
			var serializer = new JavaScriptSerializer {MaxJsonLength = Int32.MaxValue};
			Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>> (response);
			EnrichWithData (data);
			// The local tree is patched only after the server accepts the move: removed from the
			// old parent's list and added to the new one's.
			if (parentFolder2!= null && parentFolder2.GetSubFolders() != null)
			    parentFolder2.GetSubFolders().Remove(this);
			parentFolder2 = parent;
			if (parent.GetSubFolders() != null)
			    parent.GetSubFolders().Add(this);
			return true;
		}
		catch (Exception e) { 
			return new FailureResult(e.Message);
		}	
	}

	//  create folder with POST
	// POST https://www.googleapis.com/drive/v2/files?supportsAllDrives=true
	public override Result CreateFolder(string name)
	{
		// An existing subfolder with that name counts as success and sends no request.
		if (FindSubFolder (name) != null)  return new SuccessResult(); 

		try {			
			var body = String.Format (@"{{""title"": ""{0}"", ""parents"": [{{""id"":""{1}""}}], ""mimeType"": ""application/vnd.google-apps.folder"" }}", HttpUtility.JavaScriptStringEncode (name), Id);
			string response = ((GoogleDriveStorage)GetHost()).SendApiRequest ("files?supportsAllDrives=true", "POST", body, false, "2");			
			var serializer = new JavaScriptSerializer {MaxJsonLength = Int32.MaxValue};
			Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>> (response);
			// With no lists passed in, the new folder goes straight into this folder's own
			// subfolder list.
			PopulateFolderOrFile (data);
			return new SuccessResult();			

		}
		catch(Exception e) { 
			return new FailureResult(e.Message);
		}	
	}

	// DELETE https://www.googleapis.com/drive/v2/files/{fId}?supportsAllDrives=true
	public override Result Delete()
	{
		if (parentFolder2 == null) {
			return false;
		}

		try 
		{			
			((GoogleDriveStorage)GetHost()).SendApiRequest ("files/" + Id + "?supportsAllDrives=true", "DELETE", "", false, "2");			
			// The local list is changed only after the DELETE request returns without an
			// exception.
			if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
			    parentFolder2.GetSubFolders().Remove(this);
			return true;
		}
		catch (Exception e){ 
			return new FailureResult(e.Message);
		}	
	}

	public override Result CopyTo (Folder target)
	{ 
		try
		{
			if (parentFolder2 == null) {
				return false;
			}
			if (target == GetParentFolder())		
				return false;

			// Children must be listed before they can be copied.
			if (GetFiles() == null || GetSubFolders() == null)
				IsLoaded();

			// create the folder at the target, then copy each file and subfolder into it
			if (!target.HasSubFolder (Name))
			if (!(bool)target.CreateFolder(Name))
					return false;

			// After any needed creation, the copy target is looked up by name; if it is not found,
			// the copy fails.
			Folder targetFolder = target.FindSubFolder (Name);
			if (targetFolder != null)
			{
				bool retBool = true;
				// Files are copied first, then subfolders; the first failure stops the copy, and
				// anything already copied stays at the target.
				foreach (FileEntry file in GetFiles())
				{
					retBool = retBool && (bool)file.CopyTo(targetFolder);
					if (!retBool) {
						break;
					}
				} 
				if (!retBool) {
					return false;
				}
				
				// Each subfolder copies itself recursively into the new target folder.
				foreach (DriveFolder subFolder in GetSubFolders())
				{
					retBool = retBool && (bool)subFolder.CopyTo(targetFolder);
					if (!retBool) {
						break;
					}
				} 

				return retBool;
			}
			return false;
		}
		catch(Exception e) {
				return new FailureResult(e.Message);
		}			
	}

	// upload and create file
	public override FileTransferBase AddFile(Stream fs, string name, long length, DateTime created, DateTime modified, string mime="") 
	{
		// The lock keeps concurrent uploads to this folder from listing it at the same time.
		lock (this) {
			if (GetFiles() == null)
				IsLoaded ();
		}
		// The upload runs through a resumable stream that writes into this folder.
		return new ResumableUploadStream(this, fs, name, length, created, modified, mime);
	}

	public override void Save() {
		// Opens the folder's web page with the system's default handler; without a link it does
		// nothing.
		if (String.IsNullOrEmpty(alternate))
		    return;

		try { Process.Start (alternate); } catch {}
 	}

	//POST https://www.googleapis.com/drive/v2/files/fId/permissions?supportsAllDrives=true
	public override string GetDisplayName() {
		try {
			var json = ((GoogleDriveStorage)GetHost ()).ApiGet ("files/" + Id + "/permissions?supportsAllDrives=true", false, "2");
			var serializer = new JavaScriptSerializer{ MaxJsonLength = Int32.MaxValue };
			// If an existing permission already grants read access to anyone, the web content link
			// is returned, or the alternate link if that is empty.
			foreach (Dictionary<string, object> perm in GoogleDriveStorage.AsArrayList ((ArrayList)serializer.Deserialize<Dictionary<string, object>> (json) ["items"])) {
				if ((perm.ContainsKey ("type") && (string)perm ["type"] == "anyone") &&
				   (perm.ContainsKey ("role") && (string)perm ["role"] == "reader")) 
				{
					if (!String.IsNullOrEmpty (webContent))
						return webContent;
					if (!String.IsNullOrEmpty (alternate))
						return alternate;
				}
			}
			// Otherwise a public read permission is created, and the reply is checked before a
			// link is returned.
			var body = "{\"role\": \"reader\", \"type\": \"anyone\"}";
			json = ((GoogleDriveStorage)GetHost ()).SendApiRequest ("files/" + Id + "/permissions?supportsAllDrives=true", "POST", body, false, "2");
			var thisUser = serializer.Deserialize<Dictionary<string, object>> (json);
			if ((thisUser.ContainsKey ("type") && (string)thisUser ["type"] == "anyone") &&
			   (thisUser.ContainsKey ("role") && (string)thisUser ["role"] == "reader")) 
			{
				if (!String.IsNullOrEmpty (webContent))
					return webContent;
				if (!String.IsNullOrEmpty (alternate))
					return alternate;
			}
		} catch {
			// Any request or parse failure yields an empty string, the same as having no usable
			// link.
			return "";
		}
		return "";
	}
}
}
