/*
 * Numeric event IDs for passed and failed session evaluation log entries.
 */
namespace NormeTec.Desktop.Core.Logging;

public static class LogEvents
{
    public const int SessionEvaluationPassed = 10001;
    public const int SessionEvaluationFailed = 10002;
}
