/*
 * Summarizes one license for the session list: its id, its number in lowercase hexadecimal and the
 * name of its first product.
 */
using System.Linq;
using DistributedLicense.License;

namespace DistributedLicense.Session
{
    public class GetSessionsResponse
    {
        private string licenseId;
        private string number;
        private string productName;

        public GetSessionsResponse()
        {
        }

        public GetSessionsResponse(LicenseInfo license)
        {
            LicenseId = license.Id;
            // The "x" format writes lowercase hexadecimal, so 255 becomes "ff".
            Number = license.Number.ToString("x");
            // ProductName is null when the license has no products.
            ProductName = license.Products.FirstOrDefault()?.Name;
        }

        public string LicenseId { get => licenseId; set => licenseId = value; }

        public string Number { get => number; set => number = value; }

        public string ProductName { get => productName; set => productName = value; }
    }
}
