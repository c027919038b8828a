// Does the API logger's part as host of its sinks.
using System;
using System.Linq;
using Jalvavik.Api.Logger.Abstract;
using Jalvavik.Api.Logger.Dependency;
using Jalvavik.Api.Logger.Sentry.Dependency;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

// Hosts a small web app that sends what it receives to a Sentry sink built from the "SentryDsn"
// setting. Each sink registers its services before the app is built and hooks into the app after.
// Three GET endpoints then pass each request to every sink, and any query parameters other than
// the bound ones become key/value attributes.
var builder = WebApplication.CreateBuilder(args);
var options = new ApiLogOptions().AddSentrySink(builder.Configuration["SentryDsn"]);
// This must run before Build, because the builder's services can no longer be changed after it.
options.Sinks.ForEach(sink => sink.ConfigureForServices(builder));
var app = builder.Build();
options.Sinks.ForEach(sink => sink.ConfigureForApp(app));

(string key, object value)[] Rest(HttpRequest request) => request.Query
    .Where(q => q.Key is not ("context" or "level" or "message"))
    .Select(q => (q.Key, (object)q.Value.ToString())).ToArray();

app.MapGet("/log", (HttpRequest request, string context, ApiLogLevel level, string message) =>
    options.Sinks.ForEach(sink => sink.Log(context, level, message, Rest(request))));
app.MapGet("/event", (HttpRequest request, string context, string message) =>
    options.Sinks.ForEach(sink => sink.LogEvent(context, message, Rest(request))));
app.MapGet("/exception", (string context, string message) =>
{
    try
    {
        // Throwing and catching gives the exception a stack trace before the sinks receive it; the
        // endpoint then answers 500.
        throw new InvalidOperationException(message);
    }
    catch (Exception exception)
    {
        options.Sinks.ForEach(sink => sink.LogException(context, exception));
    }
    return Results.StatusCode(500);
});
app.Run();
