/*
 * Builds the SDK entry point. It resolves an API key and configures one HttpClient with a base
 * address and auth headers. It then hands that same client to the models, agents, workflows and
 * sessions sub-clients. Dispose releases the HttpClient only when this class created it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using VelraNex.Sdk.Models;
using VelraNex.Sdk.Agents;
using VelraNex.Sdk.Workflows;
using VelraNex.Sdk.Sessions;

namespace VelraNex.Sdk
{
    public class VelraNexOptions
    {
        /// <summary>
        /// Defaults to http://localhost:8080
        /// </summary>
        public string Endpoint { get; set; } = "http://localhost:8080";
        
        /// <summary>
        /// Overrides environmental VELRANEX_API_KEY
        /// </summary>
        public string? ApiKey { get; set; }
        
        /// <summary>
        /// Optional project scoping header
        /// </summary>
        public string? ProjectId { get; set; }
    }

    public class VelraNexClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly bool _ownsHttpClient;

        public ModelsClient Models { get; }
        public AgentsClient Agents { get; }
        public WorkflowsClient Workflows { get; }
        public SessionsClient Sessions { get; }

        public VelraNexClient(VelraNexOptions options, HttpClient? customHttpClient = null)
        {
            // The key is taken from options.ApiKey first, then QUATETOR_API_KEY, then
            // VELRANEX_API_KEY. An empty ApiKey in options does not fall through to the environment
            // and is rejected below.
            var apiKey = options.ApiKey ?? Environment.GetEnvironmentVariable("QUATETOR_API_KEY") ?? Environment.GetEnvironmentVariable("VELRANEX_API_KEY");
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("API Key must be provided in VelraNexOptions or via QUATETOR_API_KEY environment variable.");
            }

            var endpoint = (options.Endpoint ?? "http://localhost:8080").TrimEnd('/');

            // Remembered so that Dispose never disposes a caller-supplied client.
            _ownsHttpClient = customHttpClient == null;
            _http = customHttpClient ?? new HttpClient { BaseAddress = new Uri(endpoint) };
            
            // Headers are set on the shared client, so a custom HttpClient passed in has its
            // default headers changed. The key goes out both as a Bearer token and as X-API-Key.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
            
            if (!string.IsNullOrWhiteSpace(options.ProjectId))
            {
                _http.DefaultRequestHeaders.Add("X-Project-Id", options.ProjectId);
            }

            // Every sub-client shares this HttpClient and therefore every header set above.
            Models = new ModelsClient(_http);
            Agents = new AgentsClient(_http);
            Workflows = new WorkflowsClient(_http);
            Sessions = new SessionsClient(_http);
        }

        public void Dispose()
        {
            if (_ownsHttpClient)
            {
                _http.Dispose();
            }
        }
    }
}
