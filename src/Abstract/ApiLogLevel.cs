/*
 * Severity levels that callers pass to each sink's Log method.
 */
namespace Jalvavik.Api.Logger.Abstract
{
    public enum ApiLogLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Critical,
        Fatal,
        Success
    }
}
