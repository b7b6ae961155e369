// Task delegates of CydeTro, missing from the first commit.
namespace TaskEvents
{
    public delegate void TaskEventHandler(Transfers.TransferTask task);
}
