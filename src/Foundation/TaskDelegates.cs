// Task delegates of CydeTro, missing from the first commit.
namespace TaskEvents
{
    internal delegate void TaskEventHandler(Transfers.TransferTask task);
}
