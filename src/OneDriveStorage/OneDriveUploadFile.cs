/*
 * Uploads a file to a OneDrive folder with a single HTTP PUT to the folder's child content
 * address, replacing any existing item with the same name. Execute opens the request and begins
 * writing the body through the base class. When the server answers, the base class calls
 * OnErrorResponse or IsValidResponse. The success path turns the JSON reply into an item, polls it
 * briefly, and then swaps that item into the folder's cached file list under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using FileSystem;
using Folders;
using OneDrive;
using OneDrive.Plugin;
using OneDriveItems2;
using Uploads2;

namespace OneDriveStorage {
internal class OneDriveUploadFile: HttpUploadBase
{
    private Folder targetFolder;

    public OneDriveUploadFile(Folder folder, Stream inputStream, String cloudPath, Int64 ulongLength, DateTime creationTime, DateTime modificationTime) :
        base(inputStream, cloudPath, ulongLength, creationTime, modificationTime, "")
    {
        targetFolder = folder;
    }

    public override bool Execute() {
        request = null;
        requestStream = null;

        try
        {
            var itemPath = (targetFolder as OneDriveFolder).GetItemPath();
            // Single quotes are doubled to stay valid inside the quoted name, and # is
            // percent-encoded; e.g. "it's #1.txt" becomes "it''s %231.txt".
            string address = (targetFolder.GetHost() as OneDriveProvider).apiBaseUrl + itemPath + "/children('" + fileName.Replace("'", "''").Replace("#", "%23") + "')/content?@name.conflictBehavior=replace";

            request = (HttpWebRequest)WebRequest.Create(address);
            request.Headers.Add("Authorization", "Bearer " + (targetFolder.GetHost() as OneDriveProvider).GetAccessToken());
            request.Method = "PUT";
            request.KeepAlive = true;
            // The read/write timeout is 260 seconds per operation, while the overall request
            // timeout is 86400000 ms, i.e. 24 hours.
            request.ReadWriteTimeout = 260000;
            request.Timeout = 86400000;
            request.ContentLength = fileSize;
            // With buffering off, the declared ContentLength must match the bytes actually
            // written.
            request.AllowWriteStreamBuffering = false;

            requestStream = request.GetRequestStream();

            WriteNextChunk();
        }
        catch (WebException ex)
        {
            throw OneDriveProvider.ToGraphException(ex);
        }

        return true;
    }

    /// <summary>
    /// Applies the replacement pattern to the first case-insensitive match only; it returns an
    /// empty string when nothing matches.
    /// </summary>
    internal static String MatchPattern(String full_response, String pattern, String replace_with)
    {
        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline); ;

        var matches = regex.Match(full_response);

        if (matches.Success)
        {
            return matches.Result(replace_with);
        }

        return "";
    }

    protected override void OnErrorResponse(String response, WebResponse webResponse)
    {
        base.OnErrorResponse(response, webResponse);

        // Pulls the "code" and "message" string values out of the raw JSON error body with regular
        // expressions, not with a parser.
        String code = OneDriveUploadFile.MatchPattern(response, "\"code\":\\s*\"([^\"]+)", "${1}");
        String message = OneDriveUploadFile.MatchPattern(response, "\"message\":\\s*\"([^\"]+)", "${1}");

        var overrideMessage = "One of the provided arguments is not acceptable.";
        if (message == overrideMessage.ToString())
        {
            message = "Path length exceeds OneDrive limit";
        }

        // Only throws when a code was found; otherwise it returns after the base handling.
        if (code.Length > 0)
        {
            // fail
            throw new Exception(code + ": " + message);
        }
    }

    protected override bool IsValidResponse(string response)
    {
        var matcher = new NameMatcher();
        var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        var result = serializer.Deserialize<Dictionary<String, Object>>(response);

        matcher.newFile = new OneDriveItem(result, targetFolder);

        // Checks IsChangedBetween up to five times, sleeping one second after each false result,
        // so this can block for about five seconds.
        var passes = 0;
        while (passes++ < 5)
        {
            var rc = matcher.newFile.IsChangedBetween(createdDate, modifiedDate);
            if (rc == true) break;
            Thread.Sleep(1000);
        }

        if (targetFolder.GetFiles() != null)
        {
            // The list itself is the lock object, and the find, remove and add run as one step
            // under it.
            lock (targetFolder.GetFiles())
            {
                var oldFile = targetFolder.GetFiles().Find(matcher.MatchesName);

                if (oldFile != null)
                {
                    targetFolder.GetFiles().Remove(oldFile);
                }

                targetFolder.GetFiles().Add(matcher.newFile);
            }
        }

        SetActive(false);

        // Always reports success once deserialization and the list update do not throw.
        return true;
    }

    private sealed class NameMatcher
    {
        public OneDriveItem newFile;

        internal bool MatchesName(FileEntry file)
        {
            // Compares names with ordinal, case-sensitive string equality.
            return file.Name == newFile.Name;
        }
    }
}
}
