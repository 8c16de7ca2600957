/*
 * Named error reasons the licensing API can report, written in lowercase snake_case.
 */
namespace DistributedLicense.LicensingAPI
{
    public enum ErrorReason
    {
        invalid_code,
        validation_error,
        hardware_id_changed,
        already_activated,
        license_expired,
        not_activated,
        wrong_number,
        license_deleted,
        single_seat_denied
    }
}
