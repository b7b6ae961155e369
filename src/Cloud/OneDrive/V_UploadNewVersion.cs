/*
 * Builds the content address of a OneDrive for Business item, optionally for one version, adds a
 * bearer token header and passes everything to the inherited Start call.
 */
using System.Collections.Generic;

using Downloads2;
using FileSystem;
using OneDriveForBusinessClient;
using System.IO;

namespace CloudUploadRequests
{
    internal class FileContentDownloader : HttpDownloadBase
    {
        FileEntry _file;
        string _versionID;

        public FileContentDownloader(FileEntry af, string versionID=null)
        {
            _file = af;
            _versionID = versionID;
        }
    
        public override bool Transfer(Stream source, long size )
        {
            try
            {
                var dataPath = ((OneDriveItems.OneDriveItem)_file).GetRequestPath();
                // An empty or null version ID keeps the item path; version "3" on path P gives
                // P/versions/3/content.
                if (!string.IsNullOrEmpty(_versionID))
                {
                    dataPath = dataPath + @"/versions/" + _versionID;
                }
                var url = ((OneDriveBusinessProvider)_file.GetHost()).serviceEndpointUri + dataPath +@"/content";
                var headers = new Dictionary<string,string>();


                headers.Add("Authorization", "Bearer " + ((OneDriveBusinessProvider)_file.GetHost()).GetValidAccessToken());

                Start(source, size, url, headers, _file.Size);
                return true;
            }
            catch
            {
                // Any exception, including a failed cast of the file or its host, becomes false.
                return false;
            }
        }
    }
}
