/*
 * Severity of a log line; LogHelper writes its name inside brackets in each entry.
 */
namespace TELVEVIO.CFPlus.CommonLibrary
{
    public enum LogEventLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
