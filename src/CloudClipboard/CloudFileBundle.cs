// The cloud items put on the clipboard or dragged, under the "cloudfiles" format (missing from the first commit).
using System;
using System.Collections.Generic;

namespace CloudClipboard
{
    [Serializable]
    public class CloudFileBundle
    {
        public List<CloudFileEntry> Files { get; } = new List<CloudFileEntry>();
    }

    [Serializable]
    public class CloudFileEntry
    {
        public string Path { get; set; }
        public string AccountName { get; set; }
        public string Provider { get; set; }
        public string AccountDisplayName { get; set; }
    }
}
