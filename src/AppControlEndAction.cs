/*
 * Defines ten numbered codes: AppControlTurnedOff is pinned to zero and the rest take one through
 * nine in declaration order, so inserting or reordering members shifts their values.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum AppControlEndAction
    {
        AppControlTurnedOff = 0,
        AllowedWhiteList,
        AllowedUnknownApp,
        TerminatedDayLimitExhausted,
        TerminatedTimePeriodRestriction,
        TerminatedOutage,
        TerminatedBlackList,
        TerminatedAgeRestriction,
        TerminatedForbiddenAppCategory,
        TerminatedForbiddenContent,
    }
}
