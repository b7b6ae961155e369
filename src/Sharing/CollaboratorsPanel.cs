/*
 * Shows a resource's collaborators in a list view with localized role names. The constructor fills
 * the selectable roles before calling Initialize.
 */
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
            roles.Add(new KeyValuePair<String, String>("write", Configuration2.Localizer.GetInstance()["WRITER"]));
            roles.Add(new KeyValuePair<String, String>("read", Configuration2.Localizer.GetInstance()["READER"]));

            Initialize(itemToConfigure);
        }

        protected override void _addCollaboratorsToList(List<Collaborator> collaboratorList)
        {
            foreach (Collaborator collaborator in collaboratorList)
            {
                // Columns are name, email, translated role and an empty fourth cell; the Tag keeps
                // the collaborator object for later lookup.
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
                    return Configuration2.Localizer.GetInstance()["WRITER"];
                case "read":
                    return Configuration2.Localizer.GetInstance()["READER"];
                case "owner":
                    return Configuration2.Localizer.GetInstance()["OWNER"];
                // Roles other than write, read and owner are shown as their raw strings.
                default:
                    return role;
            }
        }
    }
}
