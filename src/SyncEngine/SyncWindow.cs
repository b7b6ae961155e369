// The sync window: picks two folders (local or a disk's cloud folder), the options, compares, lets the user change actions, runs, reports and keeps jobs.
namespace SyncEngine
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using CloudTransfer2;
	using DiskAccounts;
	using FileEntries;
	using FileSync.Comparison;
	using FolderModel;
	using FolderSync.Forms;
	using SyncEngine.Models;
	using SyncEngine.Tasks;
	using SyncProfiles;

	internal class SyncWindow : Form
	{
		private const string Local = "Local";
		private readonly ComboBox leftSide = new ComboBox { Name = "leftSide", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
		private readonly ComboBox rightSide = new ComboBox { Name = "rightSide", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
		private readonly TextBox leftPath = new TextBox { Name = "leftPath", Width = 400 };
		private readonly TextBox rightPath = new TextBox { Name = "rightPath", Width = 400 };
		private readonly ComboBox jobs = new ComboBox { Name = "jobs", Width = 200 };
		private readonly ListView list = new ListView { Name = "list", View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
		private readonly Label status = new Label { Name = "status", AutoSize = true };
		private SyncConfig options = new MirrorProfiles.DefaultSyncConfig();
		private SyncSession session;

		internal string ReportPath { get; private set; }

		public SyncWindow()
		{
			Text = Configuration2.Localizer.GetInstance()["SYNCHRONIZE"];
			Size = new Size(800, 600);
			list.Columns.Add("Path", 400);
			list.Columns.Add("Action", 150);
			list.Columns.Add("State", 200);
			var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			foreach (ComboBox side in new[] { leftSide, rightSide })
			{
				side.Items.Add(Local);
				side.Items.AddRange(TransferManager.GetInstance().GetQueuedItems().ToArray());
				side.DisplayMember = "DisplayName";
				side.SelectedIndex = 0;
			}
			top.Controls.AddRange(new Control[] { leftSide, leftPath, Button("leftBrowse", "...", (s, e) => Browse(leftPath)) });
			top.SetFlowBreak(top.Controls[top.Controls.Count - 1], true);
			top.Controls.AddRange(new Control[] { rightSide, rightPath, Button("rightBrowse", "...", (s, e) => Browse(rightPath)) });
			top.SetFlowBreak(top.Controls[top.Controls.Count - 1], true);
			top.Controls.AddRange(new Control[] {
				Button("options", "Options", (s, e) => EditOptions()), Button("compare", "Compare", (s, e) => Compare()),
				Button("action", "Change action", (s, e) => ChangeAction()), Button("run", "Run", (s, e) => Run()),
				Button("pause", "Pause", (s, e) => { if (session != null) session.IsPaused = !session.IsPaused; }),
				Button("cancel", "Cancel", (s, e) => session?.Cancel()), Button("report", "Report", (s, e) => ShowReport()) });
			top.SetFlowBreak(top.Controls[top.Controls.Count - 1], true);
			jobs.Items.AddRange(SyncTaskManager.GetInstance().List.Select(t => (object)t.Name).ToArray());
			top.Controls.AddRange(new Control[] { jobs, Button("save", "Save job", (s, e) => SaveJob()), Button("load", "Load job", (s, e) => LoadJob()), status });
			Controls.Add(list);
			Controls.Add(top);
		}

		private static Button Button(string name, string text, EventHandler click)
		{
			var button = new Button { Name = name, Text = text, AutoSize = true };
			button.Click += click;
			return button;
		}

		private void Browse(TextBox path)
		{
			using (var dialog = new FolderBrowserDialog { SelectedPath = path.Text })
				if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
		}

		// A local folder, or the folder at the path of the chosen disk (created when missing).
		private StorageEntry Side(ComboBox side, TextBox path)
		{
			if (!(side.SelectedItem is DiskCollection disk)) return Directory.Exists(path.Text) ? new FolderItem(path.Text, null) : null;
			return TransferManager.GetInstance().GetManagerForProvider(TransferManager.GetInstance().GetTaskForItem(disk)).GetFolder(path.Text);
		}

		private void EditOptions()
		{
			StorageEntry left = Side(leftSide, leftPath), right = Side(rightSide, rightPath);
			using (var form = new SyncOptionsForm())
			{
				form.SetOptions(options, left != null && right != null && CloudDrive.Sync.CloudFileService.FindCommonParentId(left, right) != null);
				if (form.ShowDialog(this) == DialogResult.OK) options = form.CurrentMethod;
			}
		}

		private void Compare()
		{
			StorageEntry left = Side(leftSide, leftPath), right = Side(rightSide, rightPath);
			if (left == null || right == null) { status.Text = "Folder not found"; return; }
			session = new SyncSession(left, right, jobs.Text.Length > 0 ? jobs.Text : null);
			session.SetSyncOptions(options, false);
			session.ItemChanged += item => BeginInvoke(new Action(Fill));
			session.Finished += s => BeginInvoke(new Action(() => { Fill(); status.Text = "Finished"; }));
			status.Text = "Comparing";
			new System.Threading.Thread(() => { session.RunComparison(); BeginInvoke(new Action(() => { Fill(); status.Text = session.ChangedCount + " changes"; })); }).Start();
		}

		private void Fill()
		{
			list.BeginUpdate();
			list.Items.Clear();
			lock (session.items)
				foreach (ComparisonItem item in session.items.Values)
					list.Items.Add(new ListViewItem(new[] { item.GetRelativePath(), item.GetSyncActionName(), item.StateStr }) { Tag = item });
			list.EndUpdate();
		}

		// The selected items take their next action; a folder's items follow it, a copied item's folders are copied too.
		private void ChangeAction()
		{
			if (session == null || session.IsRunning) return;
			foreach (ListViewItem row in list.SelectedItems)
			{
				var item = (ComparisonItem)row.Tag;
				item.CycleSyncAction();
				session.SetChildrenAction(item);
				session.PropagateToParents(item);
			}
			session.CalculateTotals();
			Fill();
		}

		private void Run()
		{
			if (session == null || session.IsRunning || session.IsComparing) return;
			status.Text = "Running";
			session.Start();
		}

		private void ShowReport()
		{
			if (session == null) return;
			ReportPath = Path.Combine(Path.GetTempPath(), "SyncReport_" + Guid.NewGuid().ToString("N") + ".html");
			File.WriteAllText(ReportPath, session.GenerateReport());
			try { System.Diagnostics.Process.Start(ReportPath); } catch { }
		}

		private void SaveJob()
		{
			if (session == null || jobs.Text.Length == 0) return;
			session.SetSyncOptions(options, false);
			SyncTaskManager.GetInstance().AddOrReplaceTask(session.CreateSyncReport(jobs.Text));
			if (!jobs.Items.Contains(jobs.Text)) jobs.Items.Add(jobs.Text);
		}

		private void LoadJob()
		{
			SyncTask job = SyncTaskManager.GetInstance().FindTask(jobs.Text);
			if (job == null) return;
			Pick(leftSide, job.LeftProvider, job.LeftAlias);
			Pick(rightSide, job.RightProvider, job.RightAlias);
			leftPath.Text = job.LeftPath;
			rightPath.Text = job.RightPath;
			options = job.Properties;
		}

		// A disk is known by its display name (the job's alias): disks have no account name.
		private static void Pick(ComboBox side, string provider, string alias)
		{
			side.SelectedItem = provider == Local ? Local : (object)TransferManager.GetInstance().GetQueuedItems().FirstOrDefault(d => d.DisplayName == alias);
		}
	}
}
