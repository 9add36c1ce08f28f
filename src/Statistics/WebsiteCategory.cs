/*
 * Every member carries an explicit number, so the set is sparse and members can be reordered
 * without changing values; Unknown at zero is the default for an unset field.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    public enum WebsiteCategory
    {
        Unknown = 0,
        Porno = 1,
        IllegalSoftware = 2,
        Drugs = 3,
        Violence = 4,
        Uncensored = 5,
        Weapons = 6,
        Gambling = 7,
        ChatForum = 8,
        WebMail = 9,
        OnlineShops = 10,
        SocialNets = 11,
        JobSites = 12,
        Proxy = 13,
        CreditCards = 14,
        CasualGames = 15,
        PaymentSystems = 16,
        Banks = 17,
        Discrimination = 18,
        /// <summary>
        /// Value 19 is skipped, so casting 19 to this type yields an unnamed value.
        /// </summary>
        OnlineShopWithOwnPaymentSystem = 20,
        PoliceDecision = 21,
        SoftwareAudioVideo = 22,
        /// <summary>
        /// Jumps from 22 to 27, leaving 23 through 26 unnamed.
        /// </summary>
        GamblingLotteriesSweepstakes = 27,
        InternetCommunicationMedia = 28,
        /// <summary>
        /// Values 29 through 33 are unnamed as well.
        /// </summary>
        ECommerce = 34,
        ComputerGames = 35,
        Religions = 36,
        News = 37,
        PornoAndErotic = 38,
        Nudism = 39,
        Lingerie = 40,
        SexEducation = 41,
        EighteenPlusDating = 42,
        LGBT = 43,
        SexShops = 44,
        Sexuality = 45,
        SexuallyExplicit = 46
    }
}
