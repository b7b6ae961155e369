/*
 * Downloads a OneDrive item's content, or one stored version of it, into a caller's stream from a
 * given byte offset. Transfer builds the content URL from the provider's API base and the item
 * path, adds a bearer token header and hands both to the base Start with the file's size.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Authentication;
using Downloads2;
using FileSystem;
using OneDrive.Plugin;
using OneDriveItems2;

namespace CloudDownloads
{
    class FileContentDownloader : HttpDownloadBase
    {
        FileEntry sourceFile;
        private string versionId;

        public FileContentDownloader(FileEntry aFile, string aVersionId = null)
        {
            sourceFile = aFile;
            versionId = aVersionId;
        }

        public override Boolean Transfer(Stream writeToStream, long aStartPos)
        {
            try
            {
                string link = (sourceFile as OneDriveItem).GetItemPath();
                // With a version id, the path gains "/versions/{id}" before "/content", so
                // "{item}/versions/3/content" fetches that version.
                if (!string.IsNullOrEmpty(versionId))
                {
                    link = link + "/versions/" + versionId;
                }
                string tRequest = ((sourceFile.GetHost() as OneDriveProvider).apiBaseUrl + link + "/content");

                Dictionary<string, string> e = new Dictionary<string, string>();
                e.Add("Authorization", "Bearer " + (sourceFile.GetHost() as OneDriveProvider).GetAccessToken());

                Start(writeToStream, aStartPos, tRequest, e, sourceFile.Size);
            }
            catch
            {
                return false;
            }

            return true;

        }



    }
}
