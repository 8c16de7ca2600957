/*
 * Declares five internal classes with no members, so they carry no data themselves.
 */
namespace App.Core
{
    // Record types named by ILicenseValidator.
    internal class SystemInfoRecord
    {
    }

    internal class ComputerSystemRecord
    {
    }

    internal class DeviceRecord
    {
    }

    internal class NetworkRecord
    {
    }

    internal class ServiceInfo
    {
    }
}
