/*
 * Five codes with Unknown at zero, the default; Archive becomes four.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    public enum FileContentCategory
    {
        Unknown = 0,
        Audio,
        Video,
        Application,
        Archive
    }
}
