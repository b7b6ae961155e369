namespace UpdateProfiles
{
    using Configuration2;
    using LicenseHost;
    using SyncProfiles;

    /// <summary>
    /// Update configuration.
    /// <para/>
    /// Left=Source
    /// <para/>
    /// Right=Dest
    /// <para/>.
    /// </summary>
    internal class UpdateSyncMethod : SyncConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateSyncMethod"/> class.
        /// </summary>
        public UpdateSyncMethod()
        {
            this.OnlyExistsOnLeft = SyncAction.Upload;
            this.OnlyExistsOnRight = SyncAction.NoChange;
            this.LeftIsNewer = SyncAction.Upload;
            this.RightIsNewer = SyncAction.NoChange;

            this.Description = Localizer.GetInstance()["UPDATEDESC"];
            this.Name = Localizer.GetInstance()["UPDATE"];

            this.SyncType = "Update";

            this.CompareHash = true;
            this.Filter = string.Empty;
            this.OldFilesValue = 1;

            this.OldFilesUnit = ExcludeAgeUnit.Day;

            this.DontSyncOldFiles = false;
        }
    }
}
