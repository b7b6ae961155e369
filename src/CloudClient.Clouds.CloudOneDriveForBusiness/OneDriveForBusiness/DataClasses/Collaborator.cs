/*
 * Builds a collaborator from one permission dictionary; an entry without "grantedTo" leaves every
 * field at its base default.
 */
namespace OneDriveForBusiness
{
    using OneDriveForBusinessClient;
    using System.Collections;
    using System.Collections.Generic;

    internal class Collaborator : Collaborators2.Collaborator
    {
        public Collaborator(Dictionary<string, object> keyValues)
            : base()
        {
            if (!keyValues.ContainsKey("grantedTo"))
            {
                return;
            }

            this.Id = keyValues["id"] as string;

            // The "roles" list must exist and hold at least one element; only the first element
            // becomes Role.
            ArrayList o = OneDriveBusinessProvider.ToArrayList((ArrayList)keyValues["roles"]);
            this.Role = o[0] as string;

            Dictionary<string, object> user = keyValues["grantedTo"] as Dictionary<string, object>;
            // Name and Email both get the user's displayName, or the user id if there is none. If
            // grantedTo has no user dictionary, construction stops with only Id and Role set.
            user = user != null && user.ContainsKey("user") ? user["user"] as Dictionary<string, object> : null;
            if (user == null)
            {
                return;
            }

            if (user.ContainsKey("displayName"))
            {
                this.Name = user["displayName"].ToString();
                this.Email = this.Name;
            }
            else
            {
                this.Name = user["id"].ToString();
                this.Email = this.Name;
            }
        }
    }
}
