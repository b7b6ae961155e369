/*
 * Shows a fixed dialog that lists cloud drives as 48x48 icons; clicking one, or pressing Enter on
 * a selected one, records its name and closes the form. The constructor fills the list from the
 * transfer manager's cloud names. It skips "Mediafire", "Baidu" and any name without a drive.
 * Callers read the choice with GetSelectedDisk after the dialog closes; it stays null if nothing
 * was picked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddDisk
{
    internal class AddDiskForm : Form
	{
		private string selectedDisk;

		private IContainer components;

		private ListView listViewDisks;

		private ListViewItem hoveredItem;

		private ImageList imageListDisks;

		public string GetSelectedDisk()
		{
			return selectedDisk;
		}

		/// <summary>
		/// Undoes the " Premium" suffix that LoadDisks adds to the label, so "Adrive Premium" comes
		/// back as "Adrive", the key from GetCloudNames.
		/// </summary>
		private void SetSelectedDisk(string diskName)
		{
			if (diskName == "Adrive Premium")
			{
				selectedDisk = "Adrive";
			} else
			{
				selectedDisk = diskName;
			}
		}

		public AddDiskForm()
		{
			InitializeComponent();
			// Styling errors are swallowed, so the form still opens, just without double buffering
			// or the theme.
			try
			{
				SetDoubleBuffered(listViewDisks, true);
				Native.NativeMethods.SetWindowTheme(listViewDisks.Handle, "explorer", null);
			} catch
			{
			}
			Text = Configuration2.Localizer.GetInstance()["ADDACCOUNTS"];
			LoadDisks();
		}

		private static void SetDoubleBuffered(Control control, bool enabled)
		{
			// DoubleBuffered is protected on Control, so reflection is needed to set it from
			// outside the ListView.
			control.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(control, enabled, null);
		}

		public int MakeLParam(short low, short high)
		{
			// Low is cast to ushort so a negative value can't sign-extend into the high half; low
			// 80 and high 100 give 0x00640050.
			return (ushort)low | (high << 16);
		}

		public void SetIconSpacing(ListView listView, short horizontal, short vertical)
		{
			Native.NativeMethods.SendMessage(listView.Handle, 4149, IntPtr.Zero, (IntPtr)MakeLParam(horizontal, vertical));
		}

		private void LoadDisks()
		{
			// Advances only when an image is added, so each item's index points at the icon added
			// just before it.
			int num = 0;
			var dictionary = CloudTransfer2.TransferManager.GetInstance().GetTaskEvents().GetCloudNames();
			foreach (string current in dictionary.Keys)
			{
				if (!(current == "Mediafire") && !(current == "Baidu"))
				{
					CloudSearch.CloudDrive2 cloudDrive = CloudTransfer2.TransferManager.GetInstance().GetTaskEvents().FindDrive(current);
					if (cloudDrive != null)
					{
						imageListDisks.Images.Add(cloudDrive.GetPreviewImage());
						string text = current;
						if (text == "Adrive")
						{
							text += " Premium";
						}
						ListViewItem value = new ListViewItem(text, num);
						num++;
						listViewDisks.Items.Add(value);
					}
				}
			}
		}

		private void listViewDisks_MouseMove(object sender, MouseEventArgs e)
		{
			ListViewItem itemAt = listViewDisks.GetItemAt(e.X, e.Y);
			if (itemAt != null)
			{
				// Runs only when entering an item while the cursor is not already Hand; the last
				// hovered item loses its underline then.
				if (listViewDisks.Cursor != Cursors.Hand)
				{
					if (hoveredItem != itemAt && hoveredItem != null)
					{
						hoveredItem.Font = new Font(hoveredItem.Font, FontStyle.Regular);
					}
					listViewDisks.Cursor = Cursors.Hand;
					itemAt.Font = new Font(itemAt.Font, FontStyle.Underline);
					hoveredItem = itemAt;
				}
			} else if (listViewDisks.Cursor != Cursors.Default)
			{
				listViewDisks.Cursor = Cursors.Default;
			}
		}

		private void AddDiskForm_Load(object sender, EventArgs e)
		{
			Native.NativeMethods.SendMessage(listViewDisks.Handle, 4158, IntPtr.Zero, Cursors.Hand.Handle);
		}

		private void listViewDisks_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		private void listViewDisks_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
		}

		private void SelectDisk(string diskName)
		{
			SetSelectedDisk(diskName);
			Close();
		}

		private void listViewDisks_MouseUp(object sender, MouseEventArgs e)
		{
			ListViewItem itemAt = listViewDisks.GetItemAt(e.X, e.Y);
			if (itemAt != null)
			{
				// A single mouse-up on an item chooses it; no double-click is needed.
				SelectDisk(itemAt.Text);
			}
		}

		private void listViewDisks_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return && listViewDisks.SelectedItems.Count > 0)
			{
				// MultiSelect is false, so at most one item is selected.
				ListViewItem listViewItem = listViewDisks.SelectedItems[0];
				SelectDisk(listViewItem.Text);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(AddDiskForm));
			listViewDisks = new System.Windows.Forms.ListView();
			imageListDisks = new System.Windows.Forms.ImageList(components);
			SuspendLayout();
			listViewDisks.Activation = System.Windows.Forms.ItemActivation.OneClick;
			listViewDisks.Cursor = System.Windows.Forms.Cursors.Arrow;
			listViewDisks.Dock = System.Windows.Forms.DockStyle.Fill;
			listViewDisks.HideSelection = false;
			listViewDisks.LargeImageList = imageListDisks;
			listViewDisks.Location = new System.Drawing.Point(0, 0);
			listViewDisks.MultiSelect = false;
			listViewDisks.Name = "listView1";
			listViewDisks.Size = new System.Drawing.Size(679, 421);
			listViewDisks.TabIndex = 0;
			listViewDisks.UseCompatibleStateImageBehavior = false;
			listViewDisks.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(listViewDisks_ItemSelectionChanged);
			listViewDisks.SelectedIndexChanged += new System.EventHandler(listViewDisks_SelectedIndexChanged);
			listViewDisks.KeyUp += new System.Windows.Forms.KeyEventHandler(listViewDisks_KeyUp);
			listViewDisks.MouseMove += new System.Windows.Forms.MouseEventHandler(listViewDisks_MouseMove);
			listViewDisks.MouseUp += new System.Windows.Forms.MouseEventHandler(listViewDisks_MouseUp);
			imageListDisks.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			imageListDisks.ImageSize = new System.Drawing.Size(48, 48);
			imageListDisks.TransparentColor = System.Drawing.Color.Transparent;
			AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(679, 421);
			Controls.Add(listViewDisks);
			DoubleBuffered = true;
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			Name = "FormAddAccount";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Add Disk";
			Load += new System.EventHandler(AddDiskForm_Load);
			ResumeLayout(false);
		}
	}
}
