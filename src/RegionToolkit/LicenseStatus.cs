/*
 * Lists the results a license check can report, each with a fixed integer.
 */
namespace RegionToolkit
{
    public enum LicenseStatus
    {
        NotLicensed = 0,
        Valid = 1,
        Expired = 2,
        NetworkError = 3,
        ServerError = 4
    }
}
