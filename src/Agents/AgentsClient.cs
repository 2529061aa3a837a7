/*
 * Stores the HttpClient handed to it by its internal constructor.
 */
using System.Net.Http;

namespace VelraNex.Sdk.Agents
{
    public class AgentsClient
    {
        private readonly HttpClient _http;
        internal AgentsClient(HttpClient http) => _http = http;
    }
}
