/*
 * Outcome of a licensing API response: OK is 1, ERROR is 2.
 */
namespace DistributedLicense.LicensingAPI
{
    public enum ResponseStatus
    {
        OK = 1,
        ERROR = 2
    }
}
