// The abstract base of every transfer task (missing from the first commit).
namespace Transfers
{
    public abstract class TransferTask
    {
    }
}
