/*
 * Three severity levels, declared in rising order from Info to Error.
 */
namespace Brasanix.Core;

public enum Severity
{
    Info,
    Warning,
    Error
}
