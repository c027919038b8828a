/*
 * Holds the ordered sink list that hosts walk through for setup and logging; duplicates are kept.
 */
using System.Collections.Generic;
using Jalvavik.Api.Logger.Abstract;

namespace Jalvavik.Api.Logger.Dependency
{
    public class ApiLogOptions
    {
        public List<IApiLoggerSink> Sinks { get; } = new();

        public void AddSink(IApiLoggerSink sink)
        {
            Sinks.Add(sink);
        }
    }
}
