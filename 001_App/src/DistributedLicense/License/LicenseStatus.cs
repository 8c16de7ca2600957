/*
 * Status codes for a license check, banded by value: 1 is not set, the 100s are valid, 200 means
 * revalidation is needed, and the 300s are invalid with a specific reason.
 */
namespace DistributedLicense.License
{
    public enum LicenseStatus
    {
        NotSet = 1,
        Valid = 100,
        ValidOffline = 101,
        RequiresRevalidation = 200,
        Invalid = 301,
        InvalidSignature = 302,
        InvalidRegistryModified = 303,
        InvalidDateModified = 304,
        InvalidExpired = 305,
        InvalidHardwareIdChanged = 306,
        InvalidNotActive = 308,
        InvalidNotExist = 309,
        InvalidCredentialModified = 310,
        InvalidVirtualMachine = 311,
        InvalidUnknownError = 312
    }
}
