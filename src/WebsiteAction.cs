/*
 * Eight codes from AllowedUndefined at zero: Allowed names take 0 to 2, Blocked names 3 to 7.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum WebsiteAction
    {
        AllowedUndefined = 0,
        AllowedWhiteList,
        AllowedCategory,
        BlockedUndefined,
        BlockedBlackList,
        BlockedUncontrolled,
        BlockedCategory,
        BlockedPersonalInfo,
    }
}
