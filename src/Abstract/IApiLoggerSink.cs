/*
 * Every logger sink meets this contract: one setup hook runs before the web application is built
 * and one after it, followed by three ways to report a message, an event or an exception.
 */
using System;
using Microsoft.AspNetCore.Builder;

namespace Jalvavik.Api.Logger.Abstract
{
    public interface IApiLoggerSink
    {
        string Name { get; }
        void ConfigureForServices(WebApplicationBuilder builder);
        void ConfigureForApp(WebApplication app);
        void LogEvent(string context, string message, (string key, object value)[] tags = null);
        void Log(string context, ApiLogLevel logLevel, string message, (string key, object value)[] attributes = null);
        void LogException(string context, Exception exception);
    }
}
