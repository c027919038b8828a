using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jalvavik.Api.Logger.Abstract;
using Sentry;
using Sentry.AspNetCore;
using Sentry.Extensibility;

namespace Jalvavik.Api.Logger.Sentry
{
    /// <summary>
    /// Sink that forwards the API logger's messages, tagged events and exceptions to Sentry as
    /// events.
    /// </summary>
    public class SentryApiLoggerSink : IApiLoggerSink
    {
        private readonly string _dsn;

        public string Name => "SentryApiLoggerSink";

        public SentryApiLoggerSink(string dsn)
        {
            _dsn = dsn;
        }

        public void ConfigureForApp(WebApplication app)
        {
            // Needs ConfigureForServices to have registered Sentry on the web host first.
            app.UseSentryTracing();
        }

        public void ConfigureForServices(WebApplicationBuilder builder)
        {
            builder.WebHost.UseSentry(o =>
            {
                o.Dsn = _dsn;
                o.Debug = false;
                // Half of the requests are sampled for tracing.
                o.TracesSampleRate = 0.5;
                // Request bodies of any size are attached to events, which can include
                // user-submitted data.
                o.MaxRequestBodySize = RequestSize.Always;
                o.IncludeActivityData = true;
            });
            builder.Services.AddLogging(logging =>
            {
            });
        }

        /// <summary>
        /// Levels are shifted one step down, so Information maps to Debug and Error to Warning.
        /// Unlisted values fall back to Debug.
        /// </summary>
        private SentryLevel GetSentryLevel(ApiLogLevel logLevel) => logLevel switch
        {
            ApiLogLevel.Debug => SentryLevel.Debug,
            ApiLogLevel.Information => SentryLevel.Debug,
            ApiLogLevel.Warning => SentryLevel.Info,
            ApiLogLevel.Error => SentryLevel.Warning,
            ApiLogLevel.Critical => SentryLevel.Error,
            ApiLogLevel.Fatal => SentryLevel.Error,
            ApiLogLevel.Success => SentryLevel.Info,
            _ => SentryLevel.Debug
        };

        public void LogEvent(string context, string message, (string key, object value)[] tags = null)
        {
            var e = new SentryEvent
            {
                Message = message,
                Level = SentryLevel.Info,
            };
            e.SetExtras(new Dictionary<string, object>
            {
                {"context", context },
            });
            // Tags must be strings; a null tag value becomes an empty string rather than being
            // dropped.
            if (tags != null)
                foreach (var tag in tags)
                    e.SetTag(tag.key, tag.value?.ToString() ?? string.Empty);
            SentrySdk.CaptureEvent(e);
        }
        public void Log(string context, ApiLogLevel logLevel, string message, (string key, object value)[] attributes = null)
        {
            var extras = new Dictionary<string, object>
            {
                { "context", context }
            };
            // Dictionary.Add throws on a duplicate key, so an attribute named "context" or
            // repeated keys fail the whole call.
            if (attributes != null)
                foreach (var attr in attributes)
                { extras.Add(attr.key, attr.value); }
            var e = new SentryEvent
            {
                Message = message,
                Level = GetSentryLevel(logLevel)
            };
            e.SetExtras(extras);
            SentrySdk.CaptureEvent(e);
        }

        public void LogException(string context, Exception exception)
        {
            // The event's message is always the exception's message, and exceptions are always
            // reported as Fatal.
            var message = exception.Message;
            var e = new SentryEvent(exception)
            {
                Message = message,
                Level = SentryLevel.Fatal
            };
            e.SetExtras(new Dictionary<string, object>
            {
                {"context", context }
            });
            SentrySdk.CaptureEvent(e);
        }

    }
}
