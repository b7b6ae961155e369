// Shared enums of CydeTro, missing from the first commit; one type each, alias members where callers mean the same value.
namespace ProcessState
{
    public enum TaskState
    {
        Queued = 0, Ready = Queued, Pending = Queued,
        GettingLink = 1,
        Running = 2, Transferring = Running, InProgress = Running, Started = Running, Working = Running,
        Paused = 3,
        Completed = 4, Done = Completed, Finished = Completed, Success = Completed,
        Error = 5, Failed = Error, ActiveError = Error,
        Cancelled = 6, Canceled = Cancelled, Interrupted = Cancelled,
        NotStarted = 7, Waiting = 8, Active = NotStarted,
        Identical = Error, Different = Completed, Stopped = 11
    }
}

namespace TransferHost
{
    public enum TransferOperation
    {
        Download, Upload, Copy, Transfer, Move, Delete, Remove = Delete, Rename, Save, MoveUp, MoveDown
    }
}

namespace Conflicts
{
    public enum ConflictAction
    {
        Null = 0, Undefined = Null, None = Null, none = Null, Any = Null, Ask = Null,
        Copy = 2, Never = Copy, Replace, Overwrite = Replace, Rename, KeepOld = Rename, Skip, Cancel
    }
}

namespace LicenseHost
{
    public enum SyncAction
    {
        NoAction = 0, Nothing = NoAction, NoChange = NoAction, NoSyncAction = NoAction, Skip = NoAction, SelectAction = NoAction,
        CopyRight = 1, CopyLeftToRight = CopyRight, SyncToRight = CopyRight, Upload = CopyRight, UploadFile = CopyRight, LeftNewer = CopyRight, Copy = CopyRight,
        CopyToLeft = 2, CopyRightToLeft = CopyToLeft, SyncToLeft = CopyToLeft, DownloadFile = CopyToLeft, RightNewer = CopyToLeft, Update = CopyToLeft,
        DeleteRight = 3, Delete = DeleteRight, Replace = DeleteRight,
        DeleteLeft = 4, DoNothing = DeleteLeft
    }
}

namespace Hashing
{
    public enum HashAlgorithm
    {
        MD5, Md5 = MD5, Generic = MD5, size = MD5, Storage = MD5,
        SHA1, Sha1 = SHA1, Name = SHA1, filename = SHA1, Zensano = SHA1,
        CRC32, LocalNetwork = CRC32,
        SHA256, FTP = SHA256
    }
}

namespace Capabilities
{
    public enum ProviderCapability
    {
        Cluster, Upload, PutFile = Upload, Download, GetFile = Download, CreateFolder, MakeFolder = CreateFolder, NewFolder = CreateFolder, createFolder = CreateFolder,
        Delete, DeletePermission = Delete, Move, MoveFile = Move, move = Move, Rename, RenameFile = Rename, rename = Rename, copy, instantCopy,
        Search, ISearch = Search, Refresh, Drop, DownloadLink, PublicLink = DownloadLink, ShareLink = DownloadLink, ShareLinks = DownloadLink, IUserLink = DownloadLink, getpublictags,
        OpenInBrowser, PlayMedia, VersionControl, ReadPermission, WritePermission, CommentPermission, IIcon, IInformation, ISource, Disposable,
        SingleCloseConnection, SameTimeFileUpload
    }
}

namespace Folders
{
    public enum CollaborationRole { None, SharedByMe, SharedWithMe, WriteLocked }
}

namespace Results2
{
    public enum ResultStatus { None }
}

namespace SizeModel
{
    public enum IconSize { VeryLarge = 0, Large, Medium, Small }
}

namespace SizeSource
{
    public enum ExplorerViewMode { Details, Small, List, Medium, Large, VeryLarge }
}

namespace CloudClient.ClusterCloud
{
    public enum WritePolicy { FirstDisk = 0, Balanced }
}

namespace CloudClient
{
    public enum MoveDirection { Up, Down, First, Last }
}

namespace Status2
{
    public enum DownloadStatus { Idle, Downloading, Completed, Error, Failed = Error, Cancelled }
}
