/*
 * Base for selection-driven providers: subclasses test a list of storage nodes with CanHandle and
 * IsSingleSelection and build a Results2.Result with CreateQuery. The base keeps an icon text and
 * an icon file name.
 */
using System.Collections.Generic;

namespace CloudProviders
{
    public abstract class CloudProvider
    {
        #region Properties
        private string _iconFileName;
        public string GetIconFileName()
        {
            return _iconFileName;
        }
        /// <summary>
        /// Only subclasses can set the file name, while SetIcon is public.
        /// </summary>
        protected void SetIconFileName(string fileName)
        {
            _iconFileName = fileName;
        }

        private string _icon;
        public string GetIcon()
        {
            return _icon;
        }
        public void SetIcon(string icon)
        {
            _icon = icon;
        }
        #endregion

        #region Abstract Methods
        public abstract bool CanHandle(List<Core.StorageNode> cloudItems, out bool flag);
        public abstract bool IsSingleSelection(List<Core.StorageNode> cloudItems, out bool flag);
        public abstract Results2.Result CreateQuery(List<Core.StorageNode> cloudItems);
        #endregion
    }
}
