/*
 * Severity of a logged event, with fixed numeric values from 0 to 2.
 */
namespace Nordelin.Core.EventLog
{
  public enum EventType
  {
    Trace = 0,
    Warning = 1,
    Error = 2
  }
}
