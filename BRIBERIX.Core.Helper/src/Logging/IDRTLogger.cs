/*
 * Declares a logging contract: error, warning and information methods, each taking one message.
 */
namespace BRIBERIX.Core.Helper.Logging
{
    public interface IDRTLogger
    {
        void LogError(string message);
        void LogWarning(string message);
        void LogInformation(string message);

    }
}
