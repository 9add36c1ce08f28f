/*
 * Two codes: Allowed is zero and BlockedByCategory is implicitly one.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum DownloadAction
    {
        Allowed = 0,
        BlockedByCategory,
    }
}
