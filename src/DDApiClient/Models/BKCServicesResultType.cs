/*
 * Three result kinds; BKCServicesResultListItem turns each into a title suffix.
 */
namespace EInvVat.DDApiClient.Models
{
    public enum BKCServicesResultType
    {
        COMPLETE, WO_MIL, ONLY_MIL
    }
}
