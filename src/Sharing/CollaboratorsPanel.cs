using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Collaborators2;
using CollaboratorsUi2;
using Core;
using Http;

namespace Sharing {
    internal class CollaboratorsPanel : CollaboratorsPageBase
    {
        public CollaboratorsPanel(StorageNode itemToConfigure)
        {
            roles.Add(new KeyValuePair<String, String>("write", JsonEncoder.RO7DMwPeqQ4("WRITER")));
            roles.Add(new KeyValuePair<String, String>("read", JsonEncoder.RO7DMwPeqQ4("READER")));

            Initialize(itemToConfigure);
        }

        protected override void _addCollaboratorsToList(List<Collaborator> collaboratorList)
        {
            foreach (Collaborator collaborator in collaboratorList)
            {
                ListViewItem lvi = new ListViewItem(new String[]{ collaborator.Name, collaborator.Email,
                    TranslateRole(collaborator.Role), ""
                });

                lvi.Tag = collaborator;
                listCollaborators.Items.Add(lvi);
            }

        }

        private string TranslateRole(String role)
        {
            switch(role)
            {
                case "write":
                    return JsonEncoder.RO7DMwPeqQ4("WRITER");
                case "read":
                    return JsonEncoder.RO7DMwPeqQ4("READER");
                case "owner":
                    return JsonEncoder.RO7DMwPeqQ4("OWNER");
                default:
                    return role;
            }
        }
    }
}
