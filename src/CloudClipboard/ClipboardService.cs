/*
 * Puts cloud storage items on the Windows clipboard or into a drag operation, and turns them back
 * into transfer tasks when a target asks for the data. A static instance owns two
 * ClipboardDataObject values, one for dragging and one for the clipboard, and its constructor
 * subscribes to each one's DataRequested event. Copy, cut and drag fill their object with a bundle
 * of file entries stored under "cloudfiles". The request handlers resolve those entries, or the
 * stored nodes, back to StorageNode values and pass them to CloudFileService.BuildTasks with the
 * target path. Copy and cut differ in the four bytes stored under "Preferred DropEffect", which
 * the clipboard handler reads to decide whether to move.
 */
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;
using DataObject = System.Windows.Forms.DataObject;

namespace CloudClipboard
{
    internal class ClipboardService
    {
        /// <summary>
        /// Created eagerly when the type is initialized and returned by Instance.
        /// </summary>
        private static readonly ClipboardService instance = new ClipboardService();

        /// <summary>
        /// Both objects are reused and reset on every drag, copy or cut, so each new operation
        /// replaces what this service held before.
        /// </summary>
        private ClipboardDataObject dragData;
        private ClipboardDataObject clipboardData;

        public ClipboardService()
        {
            this.dragData = new ClipboardDataObject();
            this.clipboardData = new ClipboardDataObject();
            this.clipboardData.DataRequested += new DataRequestHandler(this.OnClipboardDataRequested);
            this.dragData.DataRequested += new DataRequestHandler(this.OnDragDataRequested);
        }

        /// <summary>
        /// Builds one entry per node with its display path and account details. Returns null for an
        /// empty list, and also for the whole list if any node lacks a service or account. For
        /// example, three nodes where the second has no manager give null, not a one-entry bundle,
        /// and that null is then stored under "cloudfiles".
        /// </summary>
        private static CloudFileBundle CreateBundle(List<StorageNode> items)
        {
            if (items.Count == 0)
            {
                return null;
            }
            CloudFileBundle bundle = new CloudFileBundle();
            foreach (StorageNode node in items)
            {
                CloudFileEntry entry = new CloudFileEntry();
                entry.Path = node.GetDisplayPath();
                CloudFileService service = TransferManager.GetInstance().GetManagerForReference(node);
                if (service != null && service.Account != null)
                {
                    entry.AccountName = service.Account.Name;
                    entry.Provider = service.Account.Provider;
                    entry.AccountDisplayName = service.Account.DisplayName;
                    bundle.Files.Add(entry);
                }
                else
                {
                    bundle = null;
                    break;
                }
            }
            return bundle;
        }

        public static ClipboardService Instance
        {
            get
            {
                return ClipboardService.instance;
            }
        }

        /// <summary>
        /// Returns null for null or empty input, so the caller gets nothing to drag.
        /// </summary>
        public object CreateDragData(List<StorageNode> items)
        {
            if (items != null && items.Count > 0)
            {
                this.dragData.Reset();
                this.dragData.SetData("FileGroupDescriptorW", null);
                this.dragData.SetData("FileContents", null);
                this.dragData.SetData("Performed DropEffect", null);
                // Stores the node list keyed by its type, which OnDragDataRequested reads back
                // with GetData(typeof(List<StorageNode>)).
                this.dragData.SetData(items);
                this.dragData.SetData("cloudfiles", CreateBundle(items));
                return this.dragData;
            }
            return null;
        }

        /// <summary>
        /// Drops always copy: isMove is passed as false and conflicts are left Undefined. Nothing
        /// happens if no nodes were stored.
        /// </summary>
        private void OnDragDataRequested(object sender, string targetPath)
        {
            List<StorageNode> list = this.dragData.GetData(typeof(List<StorageNode>)) as List<StorageNode>;
            if (list != null && list.Count > 0)
            {
                CloudFileService.BuildTasks(list, targetPath, false, Conflicts.ConflictAction.Undefined);
            }
        }

        public void CopyToClipboard(List<StorageNode> items)
        {
            if (items != null && items.Count > 0)
            {
                // This value differs from the one CutToClipboard writes, so
                // OnClipboardDataRequested leaves isMove false for a copy.
                byte[] bytes = new byte[]
                {
                    5,
                    0,
                    0,
                    0
                };
                MemoryStream memoryStream = new MemoryStream();
                memoryStream.Write(bytes, 0, bytes.Length);
                this.clipboardData.Reset();
                this.clipboardData.SetData("FileGroupDescriptorW", null);
                this.clipboardData.SetData("FileContents", null);
                this.clipboardData.SetData("Performed DropEffect", null);
                this.clipboardData.SetData("cloudfiles", CreateBundle(items));
                try
                {
                    // Joins display paths with newlines as plain text; for example, paths a and b
                    // give "a", NewLine, "b". Any exception here is swallowed, so the other
                    // formats are still placed.
                    string text = "";
                    foreach (StorageNode node in items)
                    {
                        if (text.Length > 0)
                        {
                            text += Environment.NewLine;
                        }
                        text += node.GetDisplayPath();
                    }
                    this.clipboardData.SetText(text);
                }
                catch
                {
                }
                this.clipboardData.SetData("Preferred DropEffect", memoryStream);
                // Passing false means the data is not kept on the clipboard after the application
                // exits.
                Clipboard.SetDataObject(this.clipboardData, false);
            }
        }

        /// <summary>
        /// Unlike copy, this adds no path text and no "Performed DropEffect" entry.
        /// </summary>
        public void CutToClipboard(List<StorageNode> items)
        {
            // A first byte of 2 followed by zeros is exactly what OnClipboardDataRequested checks
            // to set isMove to true.
            byte[] bytes = new byte[]
            {
                2,
                0,
                0,
                0
            };
            MemoryStream memoryStream = new MemoryStream();
            memoryStream.Write(bytes, 0, bytes.Length);
            this.clipboardData.Reset();
            this.clipboardData.SetData("FileGroupDescriptorW", null);
            this.clipboardData.SetData("FileContents", null);
            this.clipboardData.SetData("cloudfiles", CreateBundle(items));
            this.clipboardData.SetData("Preferred DropEffect", memoryStream);
            Clipboard.SetDataObject(this.clipboardData, false);
        }

        /// <summary>
        /// Rebuilds nodes from the bundle, not from stored node objects. Each entry's account
        /// display name picks a service, and getEntity looks up its path. Entries whose service or
        /// node can't be found are skipped silently, and no tasks are built if none resolve.
        /// </summary>
        private void OnClipboardDataRequested(object sender, string targetPath)
        {
            CloudFileBundle bundle = (CloudFileBundle)this.clipboardData.GetData("cloudfiles");
            MemoryStream memoryStream = this.clipboardData.GetData("Preferred DropEffect", true) as MemoryStream;
            bool isMove = false;
            if (memoryStream != null)
            {
                byte[] array = new byte[4];
                // Rewinds first, because Write leaves the stream position at its end.
                memoryStream.Seek(0L, SeekOrigin.Begin);
                memoryStream.Read(array, 0, 4);
                // All four bytes must match 2, 0, 0, 0. A missing stream keeps isMove false, so
                // the paste copies.
                isMove = (array[0] == 2 && array[1] == 0 && array[2] == 0 && array[3] == 0);
            }
            List<StorageNode> list = new List<StorageNode>();
            if (bundle != null)
            {
                foreach (CloudFileEntry entry in bundle.Files)
                {
                    StorageNode node = null;
                    CloudFileService service = TransferManager.GetInstance().GetManagerByName(entry.AccountDisplayName);
                    if (service != null)
                    {
                        node = service.getEntity(entry.Path);
                    }
                    if (node != null)
                    {
                        list.Add(node);
                    }
                }
                if (list.Count > 0)
                {
                    CloudFileService.BuildTasks(list, targetPath, isMove, Conflicts.ConflictAction.Undefined);
                }
            }
        }
    }
}
