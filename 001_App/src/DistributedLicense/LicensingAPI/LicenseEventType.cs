/*
 * Kinds of license event, with fixed values 0, 1 and 5.
 */
namespace DistributedLicense.LicensingAPI
{
    public enum LicenseEventType
    {
        Activation = 0,
        Deactivation = 1,
        Check = 5
    }
}
