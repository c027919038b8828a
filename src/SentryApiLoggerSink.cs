/*
 * Forwards API log calls to Sentry as events. ConfigureForServices must run on the builder before
 * the app is built, and it sets up Sentry in the web host with the stored DSN. ConfigureForApp
 * then adds the tracing middleware itself, because automatic tracing registration is turned off.
 * The three logging methods each build a SentryEvent, put the caller's context into its extras and
 * hand it to the static SentrySdk, which the host setup initializes.
 */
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
    public class SentryApiLoggerSink : IApiLoggerSink
    {
        /// <summary>
        /// Held from construction until ConfigureForServices copies it into the Sentry options.
        /// </summary>
        private readonly string _dsn;

        public string Name => "SentryApiLoggerSink";

        public SentryApiLoggerSink(string dsn)
        {
            _dsn = dsn;
        }

        public void ConfigureForApp(WebApplication app)
        {
            app.UseSentryTracing();
        }

        public void ConfigureForServices(WebApplicationBuilder builder)
        {
            builder.WebHost.UseSentry(o =>
            {
                o.Dsn = _dsn;
                o.Debug = false;
                // About half of the traced transactions are sampled, so 0.5 means roughly one
                // request in two is traced.
                o.TracesSampleRate = 0.5;
                // Attaches request bodies to events regardless of their size.
                o.MaxRequestBodySize = RequestSize.Always;
                o.IncludeActivityData = true;
                // ConfigureForApp registers the tracing middleware.
                o.AutoRegisterTracing = false;
            });
            builder.Services.AddLogging(logging =>
            {
            });
        }

        /// <summary>
        /// Each level maps to its own Sentry level; Success maps to Info.
        /// Unlisted values fall back to Debug.
        /// </summary>
        private SentryLevel GetSentryLevel(ApiLogLevel logLevel) => logLevel switch
        {
            ApiLogLevel.Debug => SentryLevel.Debug,
            ApiLogLevel.Information => SentryLevel.Info,
            ApiLogLevel.Warning => SentryLevel.Warning,
            ApiLogLevel.Error => SentryLevel.Error,
            ApiLogLevel.Critical => SentryLevel.Fatal,
            ApiLogLevel.Fatal => SentryLevel.Fatal,
            ApiLogLevel.Success => SentryLevel.Info,
            _ => SentryLevel.Debug
        };

        /// <summary>
        /// Always captured at Info level. Tags become Sentry tags as strings, and a null value is
        /// stored as an empty string, so ("user", null) yields tag user = "".
        /// </summary>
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
            if (tags != null)
                foreach (var tag in tags)
                    e.SetTag(tag.key, tag.value?.ToString() ?? string.Empty);
            SentrySdk.CaptureEvent(e);
        }
        /// <summary>
        /// Unlike LogEvent, attributes go into extras as raw objects rather than tags, and the
        /// level comes from GetSentryLevel, so Critical is sent as Fatal.
        /// </summary>
        public void Log(string context, ApiLogLevel logLevel, string message, (string key, object value)[] attributes = null)
        {
            var extras = new Dictionary<string, object>
            {
                { "context", context }
            };
            // Set by key, so an attribute named "context" or a repeated key overwrites the earlier one.
            if (attributes != null)
                foreach (var attr in attributes)
                { extras[attr.key] = attr.value; }
            var e = new SentryEvent
            {
                Message = message,
                Level = GetSentryLevel(logLevel)
            };
            e.SetExtras(extras);
            SentrySdk.CaptureEvent(e);
        }

        /// <summary>
        /// Captured at Fatal level with the exception's message. The exception must be non-null,
        /// since its Message is read first.
        /// </summary>
        public void LogException(string context, Exception exception)
        {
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
