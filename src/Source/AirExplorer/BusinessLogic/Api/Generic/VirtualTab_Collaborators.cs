/*
 * Offers a collaborators entry only for selections that contain a folder, and its query just
 * returns a SuccessResult whose message is "COLLABORATORS". The constructor stores the localized
 * "COLLABORATORS" text and a PNG file name through the base setters.
 */
using System.Collections.Generic;
using System.Linq;

namespace Collaborators
{
    public class CollaboratorsProvider : CloudProviders.CloudProvider
    {

        public CollaboratorsProvider()
            : base()
        {
            SetIcon(Configuration2.Localizer.GetInstance()["COLLABORATORS"]);
            SetIconFileName("collaborators16x16.png");
        }

        public override Results2.Result CreateQuery(List<Core.StorageNode> cloudItems)
        {
            SuccessResults.SuccessResult result = new SuccessResults.SuccessResult();
            result.SetMessage("COLLABORATORS");
            return result;
        }

        private bool ContainsFolder(List<Core.StorageNode> cloudItems)
        {
            return cloudItems.Any(item => item is Folders.Folder);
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
        /// holds at least one Folders.Folder, so a list of two files gives false.
        /// </summary>
        public override bool CanHandle(List<Core.StorageNode> cloudItems, out bool flag)
        {
            flag = false;
            return cloudItems != null && cloudItems.Count != 0 && ContainsFolder(cloudItems);
        }
    }
}
