/*
 * Feature gates that each resolve, on every read, to LicenseManager.IsLicensed.
 */
namespace NORROMEX
{
    public static class FeatureLockConfig
    {
        /// <summary>
        /// Recomputed on each access, so a license change takes effect without restarting.
        /// </summary>
        public static bool IsSubscribed => LicenseManager.IsLicensed();

        public static bool AllowSnmp => IsSubscribed;
        public static bool AllowBulkOperations => IsSubscribed;
        public static bool AllowCustomHostNames => IsSubscribed;
        public static bool AllowGroupRename => IsSubscribed;

        /// <summary>
        /// Для тестирования: принудительно показывает Free Mode
        /// </summary>
        public static bool ForceFreeMode { get; set; } = false;
    }
}
