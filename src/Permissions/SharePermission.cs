/*
 * Builds a collaborator from a permission dictionary; entries without grantedTo keep all default
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Collaborators2;
using OneDrive.Plugin;

namespace Permissions {
internal class SharePermission: Collaborator
{
    public SharePermission(Dictionary<String, Object> keyValues)
    {
        if (!keyValues.ContainsKey("grantedTo")) return;

        Id = keyValues["id"] as String;
        var roles = OneDriveProvider.ToArrayList((ArrayList)keyValues["roles"]);
        // Only the first role is kept.
        Role = roles[0] as String;

        var grantedTo = keyValues["grantedTo"] as Dictionary<String, Object>;
        grantedTo = grantedTo.ContainsKey("user") ? grantedTo["user"] as Dictionary<String, Object> : null;
        if (grantedTo == null) return;

        // Name and Email both get the display name, or the user id when there is none.
        if (grantedTo.ContainsKey("displayName"))
        {
            Name = grantedTo["displayName"].ToString();
            Email = Name;
        }
        else
        {
            Name = grantedTo["id"].ToString();
            Email = Name;
        }
    }
}
}
