/*
 * Lists the two invoice kinds, OUTGOING and INCOMING, that the API client distinguishes.
 */
namespace EInvVat.DDApiClient
{
    public enum ApiEInvVatType
    {
        OUTGOING, INCOMING
    }
}
