/*
 * Marks a failure to connect for a web request; carries no extra data.
 */
namespace Nordelin.Core.Web.RestClient
{
    public class HeliumWebConnectFailureException : HeliumWebException
    {
    }
}
