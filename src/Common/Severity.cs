/*
 * Lists the severity levels, Info to Error, that a log entry carries.
 */
namespace Zensaro.Core.Common
{
    public enum Severity
    {
        Info,
        Warning,
        Error
    }
}
