/*
 * Adds a Sentry sink built from the DSN to the log options and returns them for chaining.
 */
using Jalvavik.Api.Logger.Dependency;

namespace Jalvavik.Api.Logger.Sentry.Dependency
{
    public static class APILoggerConfigurator
    {
        public static ApiLogOptions AddSentrySink(this ApiLogOptions options, string dsn)
        {
            options.AddSink(new SentryApiLoggerSink(dsn));
            return options;
        }
    }
}
