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
            this.roles.Add(new KeyValuePair<string, string>("write", JsonEncoder.Translate("WRITER")));
            this.roles.Add(new KeyValuePair<string, string>("read", JsonEncoder.Translate("READER")));

            this.Initialize(entry);
        }

        protected override void _addCollaboratorsToList(List<Collaborator> collaboratorList)
        {
            foreach (Collaborator c in collaboratorList)
            {
                ListViewItem item = new ListViewItem(new string[] { c.Name, c.Email, this._translateRoleToDisplay(c.Role), string.Empty });
                item.Tag = c;
                this.listCollaborators.Items.Add(item);
            }
        }

        private string _translateRoleToDisplay(string role)
        {
            switch (role)
            {
                case "write":
                    return JsonEncoder.Translate("WRITER");
                case "read":
                    return JsonEncoder.Translate("READER");
                case "owner":
                    return JsonEncoder.Translate("OWNER");
                default:
                    return role;
            }
        }
    }
}
