/*
 * Defines ten codes that count up from AppControlTurnedOn at zero; they don't line up with
 * AppControlEndAction's, since BlockedBlackList is 3 here while TerminatedBlackList is 6.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum AppControlStartAction
    {
        AppControlTurnedOn = 0,
        AllowedWhiteList,
        AllowedUnknownApp,
        BlockedBlackList,
        BlockedDayLimitExhausted,
        BlockedTimePeriodRestriction,
        BlockedOutage,
        BlockedAgeRestriction,
        BlockedForbiddenContent,
        BlockedForbiddenAppCategory,
    }
}
