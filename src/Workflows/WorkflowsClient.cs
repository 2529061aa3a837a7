/*
 * Assembles workflow graphs in memory and sends them to the workflows API for saving, fetching and
 * running. WorkflowBuilder accumulates node and edge objects through chained calls, and Build
 * wraps them in a WorkflowGraph that SaveAsync can post. GetAsync and SaveAsync unwrap a response
 * object that carries a "workflow" property. RunAsync returns the whole run result at once, while
 * StreamRunAsync reads a server-sent event stream and yields each parsed data line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelraNex.Sdk.Workflows
{
    public class WorkflowGraph
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "Workflow";
        [JsonPropertyName("nodes")]
        public List<object> Nodes { get; set; } = new();
        [JsonPropertyName("edges")]
        public List<object> Edges { get; set; } = new();
    }

    public class WorkflowBuilder
    {
        private readonly string _name;
        private readonly List<object> _nodes = new();
        private readonly List<object> _edges = new();

        public WorkflowBuilder(string name)
        {
            _name = name;
        }

        /// <summary>
        /// The node's data carries the agent id as "id" and the node id as "name". Options is added
        /// only when not null, so it is absent from the JSON rather than serialized as null.
        /// </summary>
        public WorkflowBuilder AddAgentNode(string nodeId, string agentId, bool isStart = false, object? options = null)
        {
            var agentData = new Dictionary<string, object?>
            {
                ["id"] = agentId,
                ["name"] = nodeId,
                ["isStart"] = isStart
            };
            if (options != null) agentData["options"] = options;

            _nodes.Add(new { id = nodeId, type = "AGENT", data = agentData });
            return this;
        }

        public WorkflowBuilder AddToolNode(string nodeId, string toolName, object? config = null)
        {
            var toolData = new Dictionary<string, object?>
            {
                ["name"] = nodeId,
                ["actionType"] = "tool",
                ["toolName"] = toolName
            };
            if (config != null) toolData["config"] = config;

            _nodes.Add(new { id = nodeId, type = "ACTION", data = toolData });
            return this;
        }

        /// <summary>
        /// With no actionConfig, the data is just a name equal to the node id; for example, nodeId
        /// "step1" gives data {name: "step1"}.
        /// </summary>
        public WorkflowBuilder AddActionNode(string nodeId, object? actionConfig = null)
        {
            _nodes.Add(new { 
                id = nodeId, 
                type = "ACTION", 
                data = actionConfig ?? new { name = nodeId } 
            });
            return this;
        }

        public WorkflowBuilder AddHumanApprovalNode(string nodeId, int timeoutSec = 300)
        {
            _nodes.Add(new { id = nodeId, type = "LOGIC", data = new { name = nodeId, logicType = "human", timeoutSec } });
            return this;
        }

        /// <summary>
        /// Edge ids come from both endpoints, so Connect("a", "b") gives "edge_a_b", and connecting
        /// the same pair twice adds two edges with the same id. Node ids are not checked against
        /// the nodes already added.
        /// </summary>
        public WorkflowBuilder Connect(string fromNode, string toNode, Func<object, bool>? predicate = null)
        {
            var edge = new Dictionary<string, object?>
            {
                ["id"] = $"edge_{fromNode}_{toNode}",
                ["from"] = fromNode,
                ["to"] = toNode
            };
            _edges.Add(edge);
            return this;
        }

        /// <summary>
        /// The graph receives the builder's own lists, not copies, so nodes or edges added after
        /// Build also appear in the graph already returned.
        /// </summary>
        public WorkflowGraph Build()
        {
            return new WorkflowGraph
            {
                Name = _name,
                Nodes = _nodes,
                Edges = _edges
            };
        }
    }

    public class WorkflowsClient
    {
        private readonly HttpClient _http;
        internal WorkflowsClient(HttpClient http) => _http = http;

        public WorkflowBuilder CreateBuilder(string name)
        {
            return new WorkflowBuilder(name);
        }

        public async Task<WorkflowGraph?> GetAsync(string workflowId, CancellationToken cancellationToken = default)
        {
            // GetFromJsonAsync throws on a non-success status, and a body without a "workflow"
            // property gives null.
            var resp = await _http.GetFromJsonAsync<SingleWorkflowResponse>($"/api/sdk/v1/workflows/{workflowId}", cancellationToken: cancellationToken);
            return resp?.Workflow;
        }

        public async Task<WorkflowGraph> SaveAsync(WorkflowGraph graph, CancellationToken cancellationToken = default)
        {
            var res = await _http.PostAsJsonAsync("/api/sdk/v1/workflows", graph, cancellationToken: cancellationToken);
            res.EnsureSuccessStatusCode();
            var saved = await res.Content.ReadFromJsonAsync<SingleWorkflowResponse>(cancellationToken: cancellationToken);
            // When the reply has no workflow, the graph that was sent is returned instead.
            return saved?.Workflow ?? graph;
        }

        public async Task<object?> RunAsync(string workflowId, object inputPayload, string? sessionId = null, CancellationToken cancellationToken = default)
        {
            var body = new { input = inputPayload, sessionId, stream = false };
            var res = await _http.PostAsJsonAsync($"/api/sdk/v1/workflows/{workflowId}/run", body, cancellationToken: cancellationToken);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<object>(cancellationToken: cancellationToken);
        }

        private class SingleWorkflowResponse
        {
             [JsonPropertyName("workflow")]
             public WorkflowGraph? Workflow { get; set; }
        }

        public async IAsyncEnumerable<JsonDocument> StreamRunAsync(string workflowId, object inputPayload, string? sessionId = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var body = new { input = inputPayload, sessionId, stream = true };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"/api/sdk/v1/workflows/{workflowId}/run")
            {
                Content = JsonContent.Create(body)
            };
            req.Headers.Accept.ParseAdd("text/event-stream");

            // ResponseHeadersRead lets the body be read line by line as the server sends it,
            // instead of buffering the whole response first.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            res.EnsureSuccessStatusCode();

            using var stream = await res.Content.ReadAsStreamAsync();
            using var reader = new System.IO.StreamReader(stream);

            // Cancellation is checked only between lines, because the line reads themselves are
            // not passed the token.
            while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync();
                // Blank lines are skipped, as is any line not starting with "data:", such as event
                // or id fields.
                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:")) continue;

                // Cutting the five characters of "data:" and trimming turns data: {"a":1} into
                // {"a":1}.
                var payload = line.Substring(5).Trim();
                if (string.IsNullOrEmpty(payload)) continue;

                JsonDocument? chunk = null;
                try 
                {
                    chunk = JsonDocument.Parse(payload);
                }
                catch {}

                // Payloads that fail to parse leave chunk null and are dropped without an error.
                // Each yielded JsonDocument is handed to the caller without being disposed here.
                if (chunk != null) yield return chunk;
            }
        }
    }
}
