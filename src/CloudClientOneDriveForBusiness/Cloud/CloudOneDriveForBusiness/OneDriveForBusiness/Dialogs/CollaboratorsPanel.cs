/*
 * Lists an entry's collaborators in a list view, offers write and read as the selectable roles,
 * and shows each stored role under its localized name.
 */
namespace CollaboratorsUi
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    using Collaborators2;
    using CollaboratorsUi2;
    using Core;
    using Http;

    /// <summary>
    /// Manages what collaborators are allowed
    /// </summary>
    internal class CollaboratorsPanel : CollaboratorsPageBase
    {
        public CollaboratorsPanel(StorageNode entry)
        {
            // Each pair maps a stored role code to its localized label.
            this.roles.Add(new KeyValuePair<string, string>("write", Configuration2.Localizer.GetInstance()["WRITER"]));
            this.roles.Add(new KeyValuePair<string, string>("read", Configuration2.Localizer.GetInstance()["READER"]));

            this.Initialize(entry);
        }

        protected override void _addCollaboratorsToList(List<Collaborator> collaboratorList)
        {
            foreach (Collaborator c in collaboratorList)
            {
                // Each row holds name, email, display role and an empty fourth column, and Tag
                // keeps the Collaborator so the row can be mapped back.
                ListViewItem item = new ListViewItem(new string[] { c.Name, c.Email, this._translateRoleToDisplay(c.Role), string.Empty });
                item.Tag = c;
                this.listCollaborators.Items.Add(item);
            }
        }

        /// <summary>
        /// Owner gets a label even though it is not selectable, and an unknown code such as "admin"
        /// is shown unchanged.
        /// </summary>
        private string _translateRoleToDisplay(string role)
        {
            switch (role)
            {
                case "write":
                    return Configuration2.Localizer.GetInstance()["WRITER"];
                case "read":
                    return Configuration2.Localizer.GetInstance()["READER"];
                case "owner":
                    return Configuration2.Localizer.GetInstance()["OWNER"];
                default:
                    return role;
            }
        }
    }
}
