/*
 * Offers a version-history entry only for selections that contain a file, and its query just
 * returns a SuccessResult whose message is "VERSIONS". The constructor stores the localized
 * "VERSIONSHISTORY" text and a PNG file name through the base setters.
 */
using System.Collections.Generic;
using System.Linq;

namespace VersionHistory
{
    public class VersionHistoryProvider : CloudProviders.CloudProvider
    {
        public VersionHistoryProvider()
            : base()
        {
            SetIcon(Configuration2.Localizer.GetInstance()["VERSIONSHISTORY"]);
            SetIconFileName("revisons16x16.png");
        }

        public override Results2.Result CreateQuery(List<Core.StorageNode> cloudItems)
        {
            SuccessResults.SuccessResult result = new SuccessResults.SuccessResult();
            result.SetMessage("VERSIONS");
            return result;
        }

        private bool ContainsFile(List<Core.StorageNode> cloudItems)
        {
            return cloudItems.Any(item => item is FileSystem.FileEntry);
        }

        /// <summary>
        /// True only for exactly one item; unlike CanHandle, a null list throws here instead of
        /// returning false.
        /// </summary>
        public override bool IsSingleSelection(List<Core.StorageNode> cloudItems, out bool flag)
        {
            flag = false;
            return cloudItems.Count == 1;
        }

        /// <summary>
        /// The flag is always false; the result is true only if the list is non-null, non-empty and
        /// holds at least one FileSystem.FileEntry, so a list of only folders gives false.
        /// </summary>
        public override bool CanHandle(List<Core.StorageNode> cloudItems, out bool flag)
        {
            flag = false;
            return cloudItems != null && cloudItems.Count != 0 && ContainsFile(cloudItems);
        }
    }
}
