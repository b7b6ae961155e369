/*
 * Presets a SyncConfig as Mirror: files only on the left or newer on either side get Upload,
 * right-only files get Delete, and hashes are compared.
 */
namespace MirrorProfiles
{
    using Configuration2;
    using SyncProfiles;

    /// <summary>
    /// Mirror configuration.
    /// <para/>
    /// Left=Source
    /// <para/>
    /// Right=Dest
    /// <para/>.
    /// </summary>
    internal class DefaultSyncConfig : SyncConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultSyncConfig"/> class.
        /// </summary>
        public DefaultSyncConfig()
        {
            this.OnlyExistsOnLeft = LicenseHost.SyncAction.Upload;
            this.OnlyExistsOnRight = LicenseHost.SyncAction.Delete;
            this.LeftIsNewer = LicenseHost.SyncAction.Upload;
            // Upload even when the right copy is newer, unlike MirrorUpdate's NoChange.
            this.RightIsNewer = LicenseHost.SyncAction.Upload;

            this.Description = Localizer.GetInstance()["MIRRORDESC"];
            this.Name = Localizer.GetInstance()["MIRROR"];

            // LoadFromXml matches this saved Type to rebuild this class; any other value loads as
            // CustomMode.
            this.SyncType = "Mirror";

            this.CompareHash = true;
            this.Filter = string.Empty;
            // LoadFromXml sets 7 instead when the attribute is absent.
            this.OldFilesValue = 1;

            this.OldFilesUnit = ExcludeAgeUnit.Day;

            this.DontSyncOldFiles = false;
        }
    }
}
