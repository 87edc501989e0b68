// Stand-in for NORROMEX's licence service, which cannot be had here. It always refuses:
// no key, setting, date or argument passes it, so the Pro features stay locked.
namespace NORROMEX
{
    public static class LicenseManager
    {
        public static bool IsLicensed() => false;
    }
}
