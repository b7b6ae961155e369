/*
 * Extends a WinForms ListView with double buffering and the explorer visual theme. It also saves
 * and restores column widths and display order in a settings file under keys built from a
 * caller-given prefix. SaveColumnLayout writes both values for every column, and
 * RestoreColumnOrder reads them back, applying widths first and then order.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using AppSettings;

namespace ListViewExtensions
{
	internal class PersistentListView : ListView
	{
		public PersistentListView()
		{
			this.InitializeComponent();
			this.DoubleBuffered = true;
			// The same message is sent again on focus, on entering the control and on selection
			// change.
			Native.NativeMethods.SendMessage(base.Handle, 295, 65537, 0);
		}

		public PersistentListView(IContainer container)
		{
			container.Add(this);
			this.InitializeComponent();
			this.DoubleBuffered = true;
		}

		protected override void InitLayout()
		{
			base.InitLayout();
			try
			{
				// Theme failures are swallowed so that layout still completes.
				Native.NativeMethods.SetWindowTheme(base.Handle, "explorer", null);
			}
			catch
			{
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			Native.NativeMethods.SendMessage(base.Handle, 295, 65537, 0);
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
			Native.NativeMethods.SendMessage(base.Handle, 295, 65537, 0);
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			Native.NativeMethods.SendMessage(base.Handle, 295, 65537, 0);
		}

		public void SaveColumnLayout(string CoulumnsWidthRegString)
		{
			for (int i = 0; i < base.Columns.Count; i++)
			{
				// Keys take the form prefix + "ColumnWidth-" + index and prefix +
				// "ColumnPosition-" + index. The file is saved once, after all columns are
				// written.
				SettingsStore.GetInstance().settingsFile.SetValue(CoulumnsWidthRegString + "ColumnWidth-" + i.ToString(), base.Columns[i].Width);
				SettingsStore.GetInstance().settingsFile.SetValue(CoulumnsWidthRegString + "ColumnPosition-" + i.ToString(), base.Columns[i].DisplayIndex);
			}
			SettingsStore.GetInstance().settingsFile.Save();
		}

		protected void RestoreColumnWidths(string CoulumnsWidthRegString)
		{
			for (int i = 0; i < base.Columns.Count; i++)
			{
				int num = SettingsStore.GetInstance().settingsFile.GetInt(CoulumnsWidthRegString + "ColumnWidth-" + i.ToString(), -1);
				// Only widths from 1 to 1999 are applied. A missing key returns -1 and leaves the
				// column's width unchanged.
				if (num != -1 && num < 2000 && num > 0)
				{
					base.Columns[i].Width = num;
				}
			}
		}

		/// <summary>
		/// If any column has no stored position, the order is left untouched, although the widths
		/// have already been restored. Duplicate positions are moved up to the next free slot. For
		/// example, stored 1, 1, 5 become keys 1, 2, 5 and are applied in ascending order.
		/// </summary>
		public void RestoreColumnOrder(string CoulumnsWidthRegString)
		{
			this.RestoreColumnWidths(CoulumnsWidthRegString);
			SortedList sortedList = new SortedList();
			for (int i = 0; i < base.Columns.Count; i++)
			{
				int num = SettingsStore.GetInstance().settingsFile.GetInt(CoulumnsWidthRegString + "ColumnPosition-" + i.ToString(), -1);
				if (num < 0)
				{
					return;
				}
				while (sortedList.Contains(num))
				{
					num++;
				}
				sortedList.Add(num, i);
			}
			foreach (object obj in sortedList.Keys)
			{
				int num2 = (int)obj;
				// An out-of-range key is clamped to the last index. In the example with three
				// columns, 5 becomes 2.
				if (num2 >= base.Columns.Count)
				{
					num2 = base.Columns.Count - 1;
				}
				base.Columns[(int)sortedList[obj]].DisplayIndex = num2;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
		}

		private IContainer components;
	}
}
