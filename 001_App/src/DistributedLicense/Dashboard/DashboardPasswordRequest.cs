/*
 * JSON body carrying the password the dashboard submits.
 */
namespace DistributedLicense.Dashboard
{
    public class DashboardPasswordRequest
    {
        public string Password { get; set; }
    }
}
