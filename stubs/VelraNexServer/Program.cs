// A stand-in for the VelraNex API server, not that server: it serves only the routes that the
// library calls and keeps what it is sent in memory. No agent or tool runs here; each step's
// output is the node's id around what reached it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VelraNex.Stubs
{
    public static class VelraNexServer
    {
        public static void Main(string[] args) => Create(args, Environment.GetEnvironmentVariable("VELRANEX_API_KEY")).Run();

        public static WebApplication Create(string[] args, string? apiKey)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var workflows = new ConcurrentDictionary<string, JsonObject>();
            var sessions = new ConcurrentDictionary<string, JsonObject>();

            // Every request needs the server's key as a bearer token.
            app.Use(async (ctx, next) =>
            {
                if (string.IsNullOrEmpty(apiKey) || ctx.Request.Headers.Authorization != $"Bearer {apiKey}")
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            // X-Project-Id scopes what is stored; no header is one default scope.
            static string Scoped(HttpContext ctx, string id) => $"{ctx.Request.Headers["X-Project-Id"]}/{id}";

            app.MapPost("/api/sdk/v1/workflows", (HttpContext ctx, JsonObject graph) =>
            {
                var id = (string?)graph["id"] ?? Guid.NewGuid().ToString("N");
                graph["id"] = id;
                workflows[Scoped(ctx, id)] = graph;
                return Results.Json(new { workflow = graph });
            });

            app.MapGet("/api/sdk/v1/workflows/{id}", (HttpContext ctx, string id) =>
                workflows.TryGetValue(Scoped(ctx, id), out var graph) ? Results.Json(new { workflow = graph }) : Results.NotFound());

            app.MapPost("/api/sdk/v1/sessions", (HttpContext ctx, JsonObject request) =>
            {
                var session = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["name"] = request["name"]?.DeepClone(),
                    ["targetId"] = request["agentId"]?.DeepClone(),
                    ["metadata"] = request["metadata"]?.DeepClone(),
                    ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                sessions[Scoped(ctx, (string)session["id"]!)] = session;
                return Results.Json(session);
            });

            app.MapPost("/api/sdk/v1/workflows/{id}/run", async (HttpContext ctx, string id, JsonObject body) =>
            {
                var sessionId = (string?)body["sessionId"];
                if (!workflows.TryGetValue(Scoped(ctx, id), out var graph) || (sessionId != null && !sessions.ContainsKey(Scoped(ctx, sessionId))))
                {
                    return Results.NotFound();
                }

                var input = body["input"] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? (string)value! : body["input"]?.ToJsonString() ?? "";
                var steps = Walk(graph, input);
                var output = steps.Count > 0 ? steps[^1].Output : input;
                if ((bool?)body["stream"] != true)
                {
                    var stepList = steps.Select(s => new { nodeId = (string?)s.Node["id"], type = (string?)s.Node["type"], output = s.Output });
                    return Results.Json(new { sessionId, steps = stepList, output });
                }

                // One event a step, read by the library as a StreamChunk, then a "done" chunk.
                ctx.Response.ContentType = "text/event-stream";
                foreach (var (node, stepOutput) in steps)
                {
                    var data = node["data"] as JsonObject;
                    object chunk = (string?)data?["actionType"] == "tool"
                        ? new { type = "tool", toolName = (string?)data["toolName"], output = stepOutput }
                        : new { type = "token", token = stepOutput };
                    await ctx.Response.WriteAsync($"event: step\ndata: {JsonSerializer.Serialize(chunk)}\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                await ctx.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { type = "done", content = output })}\n\n");
                return Results.Empty;
            });

            return app;
        }

        // Walks from the start node (data.isStart, else the first) along the edges, each node once;
        // a node's output is its id around its predecessor's output.
        private static List<(JsonNode Node, string Output)> Walk(JsonObject graph, string input)
        {
            var nodes = graph["nodes"]?.AsArray() ?? new JsonArray();
            var edges = graph["edges"]?.AsArray() ?? new JsonArray();
            var start = nodes.FirstOrDefault(n => (n?["data"] as JsonObject)?["isStart"]?.GetValueKind() == JsonValueKind.True) ?? nodes.FirstOrDefault();
            var steps = new List<(JsonNode Node, string Output)>();
            var seen = new HashSet<string?>();
            var queue = new Queue<(JsonNode Node, string Input)>();
            if (start != null) queue.Enqueue((start, input));
            while (queue.TryDequeue(out var item))
            {
                var id = (string?)item.Node["id"];
                if (!seen.Add(id)) continue;
                var output = $"{id}({item.Input})";
                steps.Add((item.Node, output));
                foreach (var edge in edges.Where(e => (string?)e?["from"] == id))
                {
                    var next = nodes.FirstOrDefault(n => (string?)n?["id"] == (string?)edge?["to"]);
                    if (next != null) queue.Enqueue((next, output));
                }
            }
            return steps;
        }
    }
}
