/*
 * Describes the JSON shapes for sessions and stream chunks, and sends session creation requests
 * through an HttpClient supplied by the owning client. SessionsClient posts a CreateSessionRequest
 * to the sessions endpoint and reads the reply back as SessionInfo. Property names are mapped by
 * JsonPropertyName attributes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelraNex.Sdk.Sessions
{
    public class SessionInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        [JsonPropertyName("targetId")]
        public string? TargetId { get; set; }
        [JsonPropertyName("createdAt")]
        public long CreatedAt { get; set; }
    }

    public class CreateSessionRequest
    {
        [JsonPropertyName("agentId")]
        public string? AgentId { get; set; }
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        [JsonPropertyName("metadata")]
        public object? Metadata { get; set; }
    }

    public class StreamChunk
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "token";
        [JsonPropertyName("token")]
        public string? Token { get; set; }
        [JsonPropertyName("content")]
        public string? Content { get; set; }
        [JsonPropertyName("output")]
        public object? Output { get; set; }
        [JsonPropertyName("toolName")]
        public string? ToolName { get; set; }
        
        /// <summary>
        /// Content wins over Token, and a chunk with neither yields an empty string rather than
        /// null.
        /// </summary>
        public string GetText() => Content ?? Token ?? string.Empty;
    }

    public class SessionsClient
    {
        private readonly HttpClient _http;
        /// <summary>
        /// The HttpClient comes from VelraNexClient, which sets its base address and auth headers.
        /// </summary>
        internal SessionsClient(HttpClient http) => _http = http;

        public async Task<SessionInfo> CreateAsync(CreateSessionRequest request, CancellationToken cancellationToken = default)
        {
            var res = await _http.PostAsJsonAsync("/api/sdk/v1/sessions", request, cancellationToken: cancellationToken);
            // A non-success status throws HttpRequestException here, before the body is read.
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<SessionInfo>(cancellationToken: cancellationToken))!;
        }
    }
}
