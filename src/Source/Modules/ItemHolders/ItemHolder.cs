/*
 * Holds a PanelExplorer item that only this class can assign.
 */
namespace ItemHolders
{
    class ItemHolder
    {
        public RemoteFileExplorer.PanelExplorer Item { get; private set; }
    }
}
