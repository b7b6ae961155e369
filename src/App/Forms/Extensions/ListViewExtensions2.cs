/*
 * Helpers for a WinForms ListView, some sending raw window messages through NativeMethods and
 * others using managed properties. SelectAllItems goes through SetItemState. SetColumnSortOrder
 * reads and rewrites the format flags of each header column. The other helpers stand alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Native;
using Shared.Helpers;

namespace App.Forms.Extensions
{
	internal static class ListViewExtensions2
	{
		public static void SetIconSpacing(this ListView listView, short cx, short cy)
		{
			NativeMethods.SendMessage(listView.Handle, 4149, IntPtr.Zero, (IntPtr)CommonHelpers.PackShortPair(cx, cy));
		}

		public static void SetDoubleBuffered(this Control control, bool enabled)
		{
			// DoubleBuffered is a protected member of Control, so it is set by reflection on the
			// control's runtime type.
			control.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(control, enabled, null);
		}

		public static void SetColumnSortOrder(this ListView listView, int columnIndex, System.Windows.Forms.SortOrder sortOrder)
		{
			// The handle returned by message 4127 is where the per-column read (4619) and write
			// (4620) messages below are sent.
			IntPtr headerHandle = NativeMethods.SendMessage(listView.Handle, 4127, IntPtr.Zero, IntPtr.Zero);
			for (int i = 0; i <= listView.Columns.Count - 1; i++)
			{
				IntPtr columnPtr = new IntPtr(i);
				// Only the Format mask is set, so the read fills in just fmt and the write changes
				// just fmt, leaving the column's other attributes as they were.
				NativeMethods.LvColumn column = new NativeMethods.LvColumn
				{
					mask = NativeMethods.LvColumn.Mask.Format
				};
				bool succeeded = NativeMethods.SendMessageHDItem(headerHandle, 4619u, columnPtr, ref column) == IntPtr.Zero;
				// Example: columnIndex 2 with Ascending sets SortUp and clears SortDown on column
				// 2, while columns 0, 1 and 3 lose both flags. SortOrder.None clears the flags on
				// every column.
				if (sortOrder != SortOrder.None && i == columnIndex)
				{
					switch (sortOrder)
					{
						case SortOrder.Descending:
							column.fmt &= ~NativeMethods.LvColumn.Format.SortUp;
							column.fmt |= NativeMethods.LvColumn.Format.SortDown;
							break;
						case SortOrder.Ascending:
							column.fmt &= ~NativeMethods.LvColumn.Format.SortDown;
							column.fmt |= NativeMethods.LvColumn.Format.SortUp;
							break;
					}
				}
				else
				{
					column.fmt &= ~(NativeMethods.LvColumn.Format.SortDown | NativeMethods.LvColumn.Format.SortUp);
				}
				succeeded = (NativeMethods.SendMessageHDItem(headerHandle, 4620u, columnPtr, ref column) == IntPtr.Zero);
			}
		}

		public static void SelectAllItems(this ListView listView)
		{
			// Index -1 applies the change to every item rather than one. Because state and mask
			// are equal, the masked bits are set rather than cleared.
			SetItemState(listView, -1, 2, 2);
		}

		public static void InvertSelection(this ListView listView)
		{
			// The current selection is copied out before Clear, because Clear would otherwise lose
			// those indices.
			int[] selected = new int[listView.SelectedIndices.Count];
			listView.SelectedIndices.CopyTo(selected, 0);
			List<int> selectedList = new List<int>();
			selectedList.AddRange(selected);
			listView.SelectedIndices.Clear();
			// Walks every index up to VirtualListSize. Example: size 5 with {1,3} selected ends
			// with {0,2,4} selected.
			for (int i = 0; i < listView.VirtualListSize; i++)
			{
				if (!selectedList.Contains(i))
				{
					listView.SelectedIndices.Add(i);
				}
			}
		}

		public static void SetItemState(this ListView listView, int itemIndex, int state, int stateMask)
		{
			NativeMethods.LVITEMPOS item = default(NativeMethods.LVITEMPOS);
			item.state = state;
			item.stateMask = stateMask;
			// HandleRef keeps listView reachable until the native call returns. itemIndex is
			// passed as the message's wParam.
			NativeMethods.SendMessageLVITEMPOS(new System.Runtime.InteropServices.HandleRef((object)listView, listView.Handle), 4139, itemIndex, ref item);
		}
	}
}
