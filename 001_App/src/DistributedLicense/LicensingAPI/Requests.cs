namespace DistributedLicense.LicensingAPI
{
    /// <summary>
    /// Access check request
    /// </summary>
    public class CheckRequest : BaseRequest
    {
        /// <inheritdoc />
        public override LicenseEventType Type => LicenseEventType.Check;

        /// <summary>
        /// License number
        /// </summary>
        public int LicenseNumber { get; set; }
    }

    /// <summary>
    /// Deactivate request
    /// </summary>
    public class DeactivateRequest : BaseRequest
    {
        /// <inheritdoc />
        public override LicenseEventType Type => LicenseEventType.Deactivation;

        /// <summary>
        /// License number
        /// </summary>
        public int LicenseNumber { get; set; }
    }
}
