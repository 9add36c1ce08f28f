/*
 * Twelve codes numbered by declaration order, from None at zero to Twitter at eleven.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum MessageProtocol
    {
        None = 0,
        HTTP,
        SMTP,
        ICQ,
        MSN,
        JBR,
        IRC,
        MMP,
        Yahoo,
        Myspace,
        Facebook,
        Twitter
    }
}
