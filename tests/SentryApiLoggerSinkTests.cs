/*
 * Tests the Sentry sink end to end by hosting it in a real web app on a free local port. The
 * Sentry options' before-send hooks put every event and transaction into queues and return null,
 * so none of them are sent. Each test gets a fresh app from InitializeAsync, and DisposeAsync
 * shuts it down afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalvavik.Api.Logger.Abstract;
using Jalvavik.Api.Logger.Dependency;
using Jalvavik.Api.Logger.Sentry.Dependency;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Sentry;
using Sentry.AspNetCore;
using Xunit;

// SentrySdk is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvavik.Api.Logger.Sentry.Tests
{
    public class SentryApiLoggerSinkTests : IAsyncLifetime
    {
        /// <summary>
        /// Concurrent queues are used because the hooks can fire on request threads while the test
        /// thread reads them.
        /// </summary>
        private readonly ConcurrentQueue<SentryEvent> _events = new();
        private readonly ConcurrentQueue<SentryTransaction> _transactions = new();
        private IApiLoggerSink _sink;
        private WebApplication _app;

        public async Task InitializeAsync()
        {
            _sink = new ApiLogOptions().AddSentrySink("http://key@localhost:9/1").Sinks.Single();
            var builder = WebApplication.CreateBuilder();
            _sink.ConfigureForServices(builder);
            builder.Services.Configure<SentryAspNetCoreOptions>(o =>
            {
                o.SetBeforeSend(e => { _events.Enqueue(e); return null; });
                o.SetBeforeSendTransaction(t => { _transactions.Enqueue(t); return null; });
            });
            _app = builder.Build();
            _sink.ConfigureForApp(_app);
            _app.MapGet("/boom", () => { throw new InvalidOperationException("boom"); });
            // Port 0 lets the OS pick a free port, and the bound address is read back from Urls
            // once the app has started.
            _app.Urls.Add("http://127.0.0.1:0");
            await _app.StartAsync();
        }

        public Task DisposeAsync() => _app.DisposeAsync().AsTask();

        [Fact]
        public async Task ThrowingRequestIsReportedAndTracedOnce()
        {
            using var client = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
            // Each request carries a different i, so every traced request has a distinct query
            // string.
            for (var i = 0; i < 20; i++)
                await client.GetAsync($"/boom?i={i}");
            // Twenty matching events mean each throw was reported exactly once, and one
            // transaction per query-string group means no request was traced twice.
            Assert.Equal(20, _events.Count(e => e.Exception?.Message == "boom"));
            Assert.NotEmpty(_transactions);
            Assert.All(_transactions.GroupBy(t => t.Request.QueryString), g => Assert.Single(g));
        }

        [Fact]
        public void LogSendsMappedLevelAndAttributes()
        {
            // An attribute keyed "context" must reach Extra as "attr", so a sink that overwrote
            // that key with its context argument would fail here.
            _sink.Log("orders", ApiLogLevel.Error, "failed", new (string, object)[] { ("user", "ann"), ("context", "attr") });
            var e = Assert.Single(_events);
            Assert.Equal(SentryLevel.Error, e.Level);
            Assert.Equal("failed", e.Message.Message);
            Assert.Equal("ann", e.Extra["user"]);
            Assert.Equal("attr", e.Extra["context"]);
        }

        [Fact]
        public void LogEventSendsInfoWithContextAndTags()
        {
            // Tags hold strings, so the int 3 is expected to come back as "3" and the null value
            // as an empty string.
            _sink.LogEvent("orders", "placed", new (string, object)[] { ("count", 3), ("coupon", null) });
            var e = Assert.Single(_events);
            Assert.Equal(SentryLevel.Info, e.Level);
            Assert.Equal("orders", e.Extra["context"]);
            Assert.Equal("3", e.Tags["count"]);
            Assert.Equal("", e.Tags["coupon"]);
        }

        [Fact]
        public void LogExceptionSendsFatalWithTheException()
        {
            // The exception is never thrown, so the sink must accept one that has no stack trace;
            // its Message becomes the event message at Fatal level.
            var exception = new InvalidOperationException("disk full");
            _sink.LogException("orders", exception);
            var e = Assert.Single(_events);
            Assert.Equal(SentryLevel.Fatal, e.Level);
            Assert.Same(exception, e.Exception);
            Assert.Equal("disk full", e.Message.Message);
        }
    }
}
