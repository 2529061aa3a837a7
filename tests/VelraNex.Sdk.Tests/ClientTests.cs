/*
 * Tests VelraNexClient without a server: where the API key is taken from, the exact JSON the
 * workflow builder writes, and that a failed streamed run releases its response. The key test
 * changes process environment variables and puts them back in finally. HTTP goes either through a
 * bare HttpClient whose default headers are read back, or through a handler that answers every
 * request with a 500.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelraNex.Sdk.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ApiKeyComesFromOptionsThenEnvironment()
        {
            // Both variables are saved so that finally can restore whatever the process had,
            // including null.
            var quatetorKey = Environment.GetEnvironmentVariable("QUATETOR_API_KEY");
            var velraNexKey = Environment.GetEnvironmentVariable("VELRANEX_API_KEY");
            try
            {
                Environment.SetEnvironmentVariable("QUATETOR_API_KEY", "q-key");
                Environment.SetEnvironmentVariable("VELRANEX_API_KEY", "v-key");
                // An explicit ApiKey wins; with none given, QUATETOR_API_KEY is taken before
                // VELRANEX_API_KEY.
                Assert.Equal("o-key", KeyOf(new VelraNexOptions { ApiKey = "o-key" }));
                Assert.Equal("q-key", KeyOf(new VelraNexOptions()));
                // A whitespace-only key is rejected with ArgumentException, even though both
                // variables are set and could supply a key.
                Assert.Throws<ArgumentException>(() => KeyOf(new VelraNexOptions { ApiKey = " " }));

                Environment.SetEnvironmentVariable("QUATETOR_API_KEY", null);
                Assert.Equal("v-key", KeyOf(new VelraNexOptions()));

                Environment.SetEnvironmentVariable("VELRANEX_API_KEY", null);
                // With no option and neither variable set, constructing the client throws.
                Assert.Throws<ArgumentException>(() => KeyOf(new VelraNexOptions()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUATETOR_API_KEY", quatetorKey);
                Environment.SetEnvironmentVariable("VELRANEX_API_KEY", velraNexKey);
            }
        }

        /// <summary>
        /// Builds a client on a fresh HttpClient and returns the Authorization parameter the
        /// constructor set on its default headers, which is the key, or null if no header was set.
        /// </summary>
        private static string? KeyOf(VelraNexOptions options)
        {
            var http = new HttpClient();
            using var client = new VelraNexClient(options, http);
            return http.DefaultRequestHeaders.Authorization?.Parameter;
        }

        [Fact]
        public void BuilderWritesEachNodeKindAndEdge()
        {
            using var client = new VelraNexClient(new VelraNexOptions { ApiKey = "k" });
            var graph = client.Workflows.CreateBuilder("flow")
                .AddAgentNode("a", "agent-1", isStart: true, options: new { temperature = 0.5 })
                .AddAgentNode("b", "agent-2")
                .AddToolNode("t", "search", new { limit = 3 })
                .AddToolNode("u", "fetch")
                .AddActionNode("x")
                .AddHumanApprovalNode("h", 60)
                .Connect("a", "t")
                .Build();

            // Expected JSON: agent nodes always carry isStart and carry options only when given;
            // tool nodes are ACTION with actionType "tool" and carry config only when given;
            // AddActionNode gives a bare ACTION; human approval is LOGIC with timeoutSec; edge ids
            // are edge_{from}_{to}; and id is null before saving. Newlines are stripped so that
            // the raw string matches compact serializer output.
            Assert.Equal("""
                {"id":null,"name":"flow","nodes":[
                {"id":"a","type":"AGENT","data":{"id":"agent-1","name":"a","isStart":true,"options":{"temperature":0.5}}},
                {"id":"b","type":"AGENT","data":{"id":"agent-2","name":"b","isStart":false}},
                {"id":"t","type":"ACTION","data":{"name":"t","actionType":"tool","toolName":"search","config":{"limit":3}}},
                {"id":"u","type":"ACTION","data":{"name":"u","actionType":"tool","toolName":"fetch"}},
                {"id":"x","type":"ACTION","data":{"name":"x"}},
                {"id":"h","type":"LOGIC","data":{"name":"h","logicType":"human","timeoutSec":60}}],
                "edges":[{"id":"edge_a_t","from":"a","to":"t"}]}
                """.Replace("\n", ""), JsonSerializer.Serialize(graph));
        }

        [Fact]
        public async Task FailedStreamedRunReleasesItsResponse()
        {
            // A one-byte body; after the failed stream, CanRead being false shows that the
            // response content stream was disposed.
            var body = new MemoryStream(new byte[] { 1 });
            var http = new HttpClient(new Answer(body)) { BaseAddress = new Uri("http://localhost") };
            using var client = new VelraNexClient(new VelraNexOptions { ApiKey = "k" }, http);
            await Assert.ThrowsAsync<HttpRequestException>(async () =>
            {
                // Enumerating alone must raise HttpRequestException, which here comes from the 500
                // status.
                await foreach (var doc in client.Workflows.StreamRunAsync("w", "hi")) { }
            });
            Assert.False(body.CanRead);
        }

        // Answers every request with a server error that has a body.
        private class Answer : HttpMessageHandler
        {
            private readonly Stream _body;
            public Answer(Stream body) => _body = body;

            /// <summary>
            /// The request is ignored, and the same body stream is wrapped into every response.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StreamContent(_body) });
        }
    }
}
