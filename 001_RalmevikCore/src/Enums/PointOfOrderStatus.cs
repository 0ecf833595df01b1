/*
 * Seven members with implicit values 0 to 6 in declaration order, so reordering renumbers them.
 */
namespace Ralmevik.Core.Enums
{
    public enum PointOfOrderStatus
    {
        ShowUserDictionary,
        CompanyDictionary,
        DocumentDictionary,
        MicrosoftWordDictionary,
        Resources,
        WebServices,
        PrecisePartnerList
    }
}
