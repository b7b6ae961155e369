// Delegates of the sync engine, missing from the first commit.
namespace SessionEvents
{
    internal delegate void FinishedHandler(SyncEngine.SyncSession session);
    internal delegate void ItemChangedHandler(FileSync.Comparison.ComparisonItem item);
}

namespace StateEvents
{
    internal delegate void StateChangedHandler(FileSync.Comparison.ComparisonItem item);
}
