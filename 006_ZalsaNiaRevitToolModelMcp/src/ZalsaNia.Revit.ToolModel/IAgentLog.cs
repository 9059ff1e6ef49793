/*
 * Four-level log sink; LocalProtocolJson writes malformed-message details to Debug.
 */
namespace ZalsaNia.Revit.ToolModel;

public interface IAgentLog
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception exception);
}
