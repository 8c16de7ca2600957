/*
 * Reply body telling the dashboard whether a password is stored.
 */
namespace DistributedLicense.Dashboard
{
    public class DashboardPassowrdExistsResponse
    {
        public bool Exists { get; set; }
    }
}
