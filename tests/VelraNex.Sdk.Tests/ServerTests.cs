/*
 * Starts a fresh in-process server from VelraNexServer.Create on a loopback port and drives it
 * through VelraNexClient. xUnit creates a new instance for each test, then calls InitializeAsync
 * before the test and DisposeAsync after it, so each test starts with empty storage. The tests
 * check the auth and project headers the client sets, save-and-fetch round trips, project scoping,
 * and what plain and streamed runs return for a three-node line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using VelraNex.Sdk.Sessions;
using VelraNex.Sdk.Workflows;
using VelraNex.Stubs;
using Xunit;

namespace VelraNex.Sdk.Tests
{
    // Each test runs the library against the stand-in server, started in-process.
    public class ServerTests : IAsyncLifetime
    {
        private const string Key = "test-key";
        /// <summary>
        /// Port 0 lets the OS pick a free port, and the bound address is read back from
        /// _server.Urls once started.
        /// </summary>
        private readonly WebApplication _server = VelraNexServer.Create(new[] { "--urls", "http://127.0.0.1:0" }, Key);

        public Task InitializeAsync() => _server.StartAsync();
        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>
        /// A null projectId leaves X-Project-Id off the client, as the first test asserts for a
        /// supplied HttpClient.
        /// </summary>
        private VelraNexClient Client(string key = Key, string? projectId = null) =>
            new(new VelraNexOptions { Endpoint = _server.Urls.First(), ApiKey = key, ProjectId = projectId });

        [Fact]
        public async Task HeadersGoOnSuppliedHttpClientAndDisposeLeavesItOpen()
        {
            var http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
            // The client is disposed at once; the asserts below show that its constructor had
            // already written the headers and that the HttpClient still works afterwards.
            new VelraNexClient(new VelraNexOptions { ApiKey = Key }, http).Dispose();
            Assert.Equal($"Bearer {Key}", http.DefaultRequestHeaders.Authorization?.ToString());
            Assert.Equal(Key, http.DefaultRequestHeaders.GetValues("X-API-Key").Single());
            Assert.False(http.DefaultRequestHeaders.Contains("X-Project-Id"));
            // A 404 rather than a 401 shows the server accepted the bearer header, since it checks
            // the key before routing.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/sdk/v1/workflows/none")).StatusCode);

            var scoped = new HttpClient();
            using var client = new VelraNexClient(new VelraNexOptions { ApiKey = Key, ProjectId = "p1" }, scoped);
            Assert.Equal("p1", scoped.DefaultRequestHeaders.GetValues("X-Project-Id").Single());
        }

        [Fact]
        public async Task SaveThenGet()
        {
            using var client = Client(projectId: "p1");
            var graph = client.Workflows.CreateBuilder("flow")
                .AddAgentNode("a", "agent-1", isStart: true, options: new { temperature = 0.5 })
                .AddToolNode("t", "search", new { limit = 3 })
                .Connect("a", "t")
                .Build();

            // The graph has no id, so the server assigns one and returns it.
            var saved = await client.Workflows.SaveAsync(graph);
            Assert.NotNull(saved.Id);
            var fetched = await client.Workflows.GetAsync(saved.Id!);
            Assert.Equal("flow", fetched!.Name);
            var nodes = JsonSerializer.Serialize(fetched.Nodes);
            // After the round trip, nodes and edges must serialize exactly as before, nested
            // options and config objects included.
            Assert.Equal(JsonSerializer.Serialize(graph.Nodes), nodes);
            Assert.Contains("\"options\":{\"temperature\":0.5}", nodes);
            Assert.Contains("\"config\":{\"limit\":3}", nodes);
            Assert.Equal(JsonSerializer.Serialize(graph.Edges), JsonSerializer.Serialize(fetched.Edges));

            var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => client.Workflows.GetAsync("unknown"));
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // The server keys stored graphs by project header and id, so project p2 gets 404 for
            // p1's workflow.
            using var otherProject = Client(projectId: "p2");
            await Assert.ThrowsAsync<HttpRequestException>(() => otherProject.Workflows.GetAsync(saved.Id!));
        }

        // a -> t -> b, with the start node not listed first.
        private static Task<WorkflowGraph> SaveLine(VelraNexClient client) =>
            client.Workflows.SaveAsync(client.Workflows.CreateBuilder("line")
                .AddToolNode("t", "search")
                .AddAgentNode("a", "agent-1", isStart: true)
                .AddAgentNode("b", "agent-2")
                .Connect("t", "b")
                .Connect("a", "t")
                .Build());

        [Fact]
        public async Task RunInSessionAnswersStepsInGraphOrder()
        {
            using var client = Client();
            var saved = await SaveLine(client);
            var session = await client.Sessions.CreateAsync(new CreateSessionRequest { AgentId = "agent-1", Name = "chat" });
            Assert.Equal(("agent-1", "chat"), (session.TargetId, session.Name));

            // The walk starts at a, not at the first-listed t, and each step wraps its input in
            // its id: a(hi), then t(a(hi)), then b(t(a(hi))).
            var result = (JsonElement)(await client.Workflows.RunAsync(saved.Id!, "hi", session.Id))!;
            Assert.Equal(new[] { "a", "t", "b" }, result.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("nodeId").GetString()));
            Assert.Equal("b(t(a(hi)))", result.GetProperty("output").GetString());

            // An unknown session id gives 404 even though the workflow exists.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.Workflows.RunAsync(saved.Id!, "hi", "no-such-session"));
        }

        [Fact]
        public async Task StreamedRunYieldsChunksInOrderEndingInDone()
        {
            using var client = Client();
            var saved = await SaveLine(client);

            var chunks = new List<StreamChunk>();
            await foreach (var doc in client.Workflows.StreamRunAsync(saved.Id!, "hi"))
            {
                // Each document is disposed right after its chunk is deserialized.
                using (doc) chunks.Add(doc.Deserialize<StreamChunk>()!);
            }

            // Each step streams one chunk, a tool chunk for the tool node and a token chunk
            // otherwise, followed by a final done chunk.
            Assert.Equal(new[] { "token", "tool", "token", "done" }, chunks.Select(c => c.Type));
            // The tool chunk's text is expected to be empty, because its step output arrives in
            // Output and is checked below; the done chunk repeats the final output.
            Assert.Equal(new[] { "a(hi)", "", "b(t(a(hi)))", "b(t(a(hi)))" }, chunks.Select(c => c.GetText()));
            Assert.Equal("search", chunks[1].ToolName);
            Assert.Equal("t(a(hi))", ((JsonElement)chunks[1].Output!).GetString());
        }

        [Fact]
        public async Task WrongKeyIsRefused()
        {
            // The server compares the whole Authorization header with "Bearer " plus its key, so a
            // wrong key gets 401.
            using var client = Client(key: "wrong");
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.Workflows.GetAsync("any"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }
    }
}
