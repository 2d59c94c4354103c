/*
 * Declares one callback that takes an IAcSmPersist object and returns a bool.
 */
using Interop.ACSMCOMPONENTS24_1Lib;

namespace ODMAManagedArx
{
    interface IPersistProcessor
    {
        bool ProcessPersist(IAcSmPersist pPersist);
    }
}
