namespace MirrorUpdateProfiles
{
    using Configuration2;
    using LicenseHost;
    using SyncProfiles;

    /// <summary>
    /// Mirror Update configuration.
    /// <para/>
    /// Left=Source
    /// <para/>
    /// Right=Dest
    /// <para/>.
    /// </summary>
    internal class MirrorUpdateSyncMethod : SyncConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MirrorUpdateSyncMethod"/> class.
        /// </summary>
        public MirrorUpdateSyncMethod()
        {
            this.OnlyExistsOnLeft = SyncAction.Upload;
            this.OnlyExistsOnRight = SyncAction.Delete;
            this.LeftIsNewer = SyncAction.Upload;
            this.RightIsNewer = SyncAction.NoChange;

            this.Description = Localizer.GetInstance()["MIRRORUPDATEDESC"];
            this.Name = Localizer.GetInstance()["MIRRORUPDATE"];

            this.SyncType = "MirrorUpdate";

            this.CompareHash = true;
            this.Filter = string.Empty;
            this.OldFilesValue = 1;

            this.OldFilesUnit = ExcludeAgeUnit.Day;

            this.DontSyncOldFiles = false;
        }
    }
}
