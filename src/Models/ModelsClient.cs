/*
 * Stores the HttpClient handed to it by its internal constructor.
 */
using System.Net.Http;

namespace VelraNex.Sdk.Models
{
    public class ModelsClient
    {
        private readonly HttpClient _http;
        internal ModelsClient(HttpClient http) => _http = http;
    }
}
