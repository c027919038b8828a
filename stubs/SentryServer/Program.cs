// Stand-in for a Sentry server: prints each event and transaction of an envelope as a JSON line.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
app.MapPost("/api/{project}/envelope/", async (HttpRequest request) =>
{
    // Envelope header, then a header and a payload line an item.
    var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n');
    for (var i = 1; i + 1 < lines.Length; i += 2)
    {
        var type = JsonNode.Parse(lines[i])["type"]?.ToString();
        if (type is not ("event" or "transaction"))
            continue;
        var item = JsonNode.Parse(lines[i + 1]);
        var exception = item["exception"]?["values"]?.AsArray().Last();
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            type,
            level = item["level"],
            message = item["logentry"]?["message"],
            extra = item["extra"],
            tags = item["tags"],
            transaction = item["transaction"],
            exception = exception == null ? null : $"{exception["type"]}: {exception["value"]}"
        }));
    }
    return Results.Ok();
});
app.Run();
