/*
 * Represents one remote file reached over SFTP and runs its file operations through the host
 * plugin's SFTP session, or its SCP session for copies. The constructors fill name, size, times
 * and Id, the full remote path, from the listing entry. Rename, move and delete change the server
 * first and only then update Id, Name and the parent's file list, so a thrown error leaves local
 * state as it was and comes back as a failure result.
 */
using System;
using Download2;
using Downloads;
using Errors;
using FileSystem;
using Folders;
using Results2;
using SftpConnector;
using SftpTree;
using Renci.SshNet.Sftp;

namespace Items {
internal class OneDriveItem: FileEntry
{
    private Byte[] buffer;

    public OneDriveItem(ISftpFile apiItem, Folder parentItem)
    {
        parentFolder2 = parentItem;
        SetName(parentItem.Id);
        SetHost(parentItem.GetHost());
        LoadFrom(apiItem);
    }

    /// <summary>
    /// Leaves the parent unset, so rename, move and delete return false unless GetDisplayPath later
    /// builds a parent.
    /// </summary>
    public OneDriveItem(ISftpFile apiItem, SftpPlugin parentFS)
    {
        parentFolder2 = null;
        SetHost(parentFS);
        LoadFrom(apiItem);
    }

    public override String GetDisplayPath()
    {
        // Lazily builds a parent directory from the stored name value and host, so the path is
        // formed recursively from parent display paths.
        if (parentFolder2 == null && GetName() != null)
        {
            parentFolder2 = new SftpDirectory(GetName(), (SftpPlugin)GetHost());
        }

        if (parentFolder2 != null)
        {
            return parentFolder2.GetDisplayPath() + "/" + Name;
        }
        else if (Name == "/")
        {
            return ""; // Root folder
        }

        return Name;
    }

    private void LoadFrom(ISftpFile graphItem)
    {
        Name = graphItem.Name;
        SetCreatedAt(graphItem.LastWriteTime);
        // The listing gives only a last write time, so it serves as both created and modified
        // time.
        SetModifiedAt(graphItem.LastWriteTime);
        Size = graphItem.Length;
        Id = graphItem.FullName;
    }

    public override Result Rename(String newName)
    {
        if (parentFolder2 == null)
        {
            return false;
        }

        try
        {
            var newId = Id;
            newId = newId.Substring(0, newId.LastIndexOf("/")) + "/" + newName;
            (GetHost() as SftpPlugin).GetSftpSession().RenameFile(Id, newId);
            Name = newName;
            Id = newId;

            return true;
        }
        catch (Exception e)
        {
            return new FailureResult(e.Message);
        }
    }

    /// <summary>
    /// Sets the remote last write time to modifyTimeUtc; changeTimeUtc is unused and any error
    /// gives false.
    /// </summary>
    public override Boolean IsChangedBetween(DateTime changeTimeUtc, DateTime modifyTimeUtc)
    {
        try
        {
            (GetHost() as SftpPlugin).GetSftpSession().SetLastWriteTime(Id, modifyTimeUtc);

            return true;
        }
        catch
        {
            return false;
        }
    }

    public override Result Delete()
    {
        if (parentFolder2 == null)
        {
            return false;
        }

        try
        {
            (GetHost() as SftpPlugin).GetSftpSession().DeleteFile(Id);

            if (parentFolder2 != null && parentFolder2.GetFiles() != null)
            {
                parentFolder2.GetFiles().Remove(this);
            }

            return true;
        }
        catch (Exception e)
        {
            return new FailureResult(e.Message);
        }
    }

    public override Result MoveTo(Folder newFolder)
    {
        if (parentFolder2 == null)
        {
            return false;
        }

        // If the new folder is the same as the current folder, quit now.
        if (newFolder == this.GetParentFolder())
        {
            return false;
        }

        try
        {
            // The file keeps its name, e.g. folder /data and a.txt give /data/a.txt.
            var newPath = newFolder.Id + "/" + Name;
            (GetHost() as SftpPlugin).GetSftpSession().RenameFile(Id, newPath);
            Id = newPath;

            if (parentFolder2 != null && parentFolder2.GetFiles() != null)
            {
                parentFolder2.GetFiles().Remove(this);
            }

            parentFolder2 = newFolder;
            SetName(newFolder.Id);

            if (newFolder.GetFiles() != null)
            {
                newFolder.GetFiles().Add(this);
            }

            return true;
        }
        catch (Exception e)
        {
            return new FailureResult(e.Message);
        }
    }

    public override Result CopyTo(Folder targetItem)
    {
        // Copies with a shell cp on the server, with both paths quoted.
        var clipResult = (GetHost() as SftpPlugin).GetScpSession().RunCommand("cp " + QuoteArgument(Id) + " " + QuoteArgument(targetItem.Id));

        Boolean copyResult = clipResult.ExitStatus == 0;
        
        if (!copyResult)
        {
            // A non-zero exit status throws with the command's error text rather than returning a
            // failure result.
            throw new Exception(clipResult.Error);
        }

        targetItem.IsLoaded();

        return copyResult; ;
    }

    private static String QuoteArgument(String value)
    {
        // Turns each ' into '\'' inside single quotes, e.g. a'b becomes 'a'\''b'; null becomes ''.
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    public override StreamTransfer OpenStream(ref String message)
    {
        return new RemoteFileDownloader(this);
    }

    public override byte[] GetContent()
    {
        return null;
    }

    public override void Save()
    {
    }

    public override String GetMimeType()
    {
        return "";
    }

    public override string GetDisplayName()
    {
        return "";
    }

    internal void RebuildId()
    {
        SetName(GetParentFolder().Id);
        // Joins with no separator, so parent /data/ and name x.txt give /data/x.txt.
        Id = GetParentFolder().Id + Name;
    }
}
}
