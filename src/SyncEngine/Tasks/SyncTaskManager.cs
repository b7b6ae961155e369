/*
 * Keeps an ordered, in-memory list of sync tasks that is loaded from synctasks.xml in the app data
 * folder and rewritten whole after each change. The static constructor creates one shared
 * instance, and its constructor loads the file. The add, remove, rename and move methods change
 * the list, then call SaveTasks. Tasks are matched by Name, and load or save failures are logged
 * rather than thrown.
 */
namespace SyncEngine.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using Logging;
    using SyncEngine.Models;

    internal class SyncTaskManager
    {
        private static SyncTaskManager instance;

        private List<SyncTask> tasks;

        static SyncTaskManager()
        {
            SyncTaskManager.instance = new SyncTaskManager();
        }

        public static SyncTaskManager GetInstance()
        {
            return SyncTaskManager.instance;
        }

        public List<SyncTask> List
        {
            get
            {
                // The live list is returned, so changes made through it are not written to disk
                // until SaveTasks runs.
                return this.tasks;
            }
        }

        /// <summary>
        /// Any instance built here rereads the file on its own, apart from the shared one.
        /// </summary>
        public SyncTaskManager()
        {
            this.LoadTasks();
        }

        /// <summary>
        /// Gives the first task with that exact Name, or null.
        /// </summary>
        public SyncTask FindTask(string a)
        {
            return this.tasks.Find((SyncTask item) => { return item.Name == a; });
        }

        public void LoadTasks()
        {
            // The list is reset first, so a missing file gives an empty list. If parsing fails
            // partway, the tasks added before the failure stay.
            this.tasks = new List<SyncTask>();
            string text = Path.Combine(AppSettings.AppPaths.GetDataFolder(), "synctasks.xml");
            if (!File.Exists(text))
            {
                return;
            }

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(text);
                // Every child element of any SyncTasks element becomes one task, in document
                // order, which sets the list order.
                var nodeList = xmlDocument.SelectNodes("//SyncTasks/*");
                if (nodeList != null)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        SyncTask syncTask = new SyncTask(node);
                        this.tasks.Add(syncTask);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Sync tasks could not be loaded: " + ex.ToString());
            }
        }

        public void SaveTasks()
        {
            lock (this)
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    // SaveTasks appends the SyncTasks element under this root, which is the shape
                    // the load query expects.
                    xmlDocument.LoadXml("<?xml version=\"1.0\"?>\n<CloudSyncTasks version = \"1.0\" />");
                    XmlElement xmlElement = xmlDocument.CreateElement("SyncTasks");
                    foreach (SyncTask current in this.tasks)
                    {
                        current.WriteXml(xmlElement);
                    }
                    xmlDocument.DocumentElement.AppendChild(xmlElement);
                    // FileMode.Create overwrites any existing file.
                    FileStream fileStream = new FileStream(Path.Combine(AppSettings.AppPaths.GetDataFolder(), "synctasks.xml"), FileMode.Create);
                    xmlDocument.Save(fileStream);
                    fileStream.Close();
                }
                catch (Exception ex)
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Sync tasks could not be saved: " + ex.ToString());
                }
            }
        }

        public void AddOrReplaceTask(SyncTask a)
        {
            using (List<SyncTask>.Enumerator enumerator = this.tasks.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    SyncTask current = enumerator.Current;
                    if (current.Name == a.Name)
                    {
                        // Only the first match is removed. The break is required because
                        // enumerating a list after changing it throws.
                        this.tasks.Remove(current);
                        break;
                    }
                }
            }
            // A replacement also moves to the front, so it loses its old position.
            this.tasks.Insert(0, a);
            this.SaveTasks();
        }

        public void Remove(string name)
        {
            // Every task with the name is removed, and the file is saved even if none matched.
            this.tasks.RemoveAll((SyncTask saved) => { return saved.Name == name; });
            this.SaveTasks();
        }

        public bool RenameTask(string a, string b)
        {
            SyncTask oldTask = this.tasks.Find((SyncTask item) => { return item.Name == a; });
            SyncTask newTask = this.tasks.Find((SyncTask item) => { return item.Name == b; });
            // Renaming to a name already in use returns false, including a rename to the task's
            // own name.
            if (oldTask != null && newTask == null)
            {
                oldTask.Name = b;
                this.SaveTasks();
                return true;
            }
            return false;
        }

        public void MoveTask(string a, bool b)
        {
            if (string.IsNullOrEmpty(a))
            {
                return;
            }
            SyncTask item = this.tasks.Find((SyncTask task) => { return task.Name == a; });
            if (item == null)
            {
                return;
            }
            int num = this.tasks.IndexOf(item);
            if (num >= 0)
            {
                // A true b moves the task toward the front. For [X,Y,Z], moving Y up gives index 0
                // and [Y,X,Z]. Moving X up gives -1, so nothing changes or saves.
                int num2 = b ? num - 1 : num + 1;
                if (num2 < 0)
                {
                    return;
                }
                if (num2 >= this.List.Count)
                {
                    return;
                }
                this.List.RemoveAt(num);
                this.List.Insert(num2, item);
                this.SaveTasks();
            }
        }
    }
}
