/*
 * Receives a logged event as its source, severity and message text.
 */
namespace Nordelin.Core.EventLog
{
  public interface IHeliumEventLogListener
  {
    void OnEvent(string source, EventType eventType, string message);
  }
}
