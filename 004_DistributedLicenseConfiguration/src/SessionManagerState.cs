/*
 * States a session manager can report, from unavailable and no session through levels of slot use
 * to too many devices.
 */
namespace DistributedLicense.Configuration
{
    public enum SessionManagerState
    {
        Unavailable,
        NoSession,
        NoSlotUsed,
        AnySlotUsed,
        AllSlotsUsed,
        TooManyDevices
    }
}
