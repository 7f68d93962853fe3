/*
 * Severity levels, numbered in declaration order from 0 for Trace to 5 for Fatal.
 */
namespace SelreRio.Core.Services;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
