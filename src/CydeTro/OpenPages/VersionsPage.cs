/*
 * Tab that shows the version list of one FileEntry, named by the given path and with a fixed
 * description.
 */
using System.Windows.Forms;
using Actions;
using FileSystem;
using Results2;
using Controls;

namespace Tabs
{
    public class VersionsTab : ModuleBase
    {
        public VersionsTab(string path, FileEntry dObject, bool shared = false)
        {
            SetDescription("VERSIONS");

            SetName(path);
            SetView(new VersionListControl(dObject, shared));
        }

        public override Result CreateSettings()
        {
            // The explicit cast depends on a conversion from bool that Result defines.
            return (Result)true;
        }

    }
}
