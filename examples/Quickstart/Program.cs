// Builds, saves and runs a workflow with the input given on the command line.
using System;
using System.Text.Json;
using VelraNex.Sdk;
using VelraNex.Sdk.Sessions;

// With no input the program exits with code 1 before any client is created, because args[0] is
// used below as the run input.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Quickstart <input>");
    return 1;
}

// The key comes from VELRANEX_API_KEY; the endpoint is the default, http://localhost:8080.
using var client = new VelraNexClient(new VelraNexOptions());

// Only "triage" is marked as the start node, and the three Connect calls chain the four nodes into
// one line: triage, lookup, approve, reply.
var graph = client.Workflows.CreateBuilder("quickstart")
    .AddAgentNode("triage", "agent-triage", isStart: true)
    .AddToolNode("lookup", "search")
    .AddHumanApprovalNode("approve")
    .AddAgentNode("reply", "agent-reply")
    .Connect("triage", "lookup")
    .Connect("lookup", "approve")
    .Connect("approve", "reply")
    .Build();

var saved = await client.Workflows.SaveAsync(graph);
Console.WriteLine($"saved: {saved.Id}");
// The id comes from the save response, and GetAsync's result may be null, which is why the print
// uses ?. on it.
var fetched = await client.Workflows.GetAsync(saved.Id!);
Console.WriteLine($"fetched: {fetched?.Name} with {fetched?.Nodes.Count} nodes");

var session = await client.Sessions.CreateAsync(new CreateSessionRequest { AgentId = "agent-triage", Name = "quickstart" });
Console.WriteLine($"session: {session.Id}");

// The saved workflow runs twice with the same input and session, first for one whole result and
// then streamed.
var result = await client.Workflows.RunAsync(saved.Id!, args[0], session.Id);
Console.WriteLine($"run: {result}");

await foreach (var doc in client.Workflows.StreamRunAsync(saved.Id!, args[0], session.Id))
{
    // Each streamed item is disposable and is released as soon as its chunk has been read.
    using (doc)
    {
        var chunk = doc.Deserialize<StreamChunk>()!;
        Console.WriteLine($"stream {chunk.Type}: {chunk.GetText()}");
    }
}
return 0;
