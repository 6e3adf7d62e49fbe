using System;
using System.Linq;

namespace Nordelin.Core.Util
{
  /// <summary>
  /// Handle any event in the system. Provides a convenient wrapper around EventHandler pattern
  /// for tidyness and additional coding options
  /// </summary>
  /// <seealso cref="http://stackoverflow.com/questions/1994079/handling-a-familiar-event-with-multiple-arguments"/>
  public class AsyncEvent
  {
    /// <summary>
    /// Every add, remove and read of the handler list goes through _eventLock.
    /// </summary>
    private event Action<EventArgs> _event;
    private readonly object _eventLock = new object();

    /// <summary>
    /// Subscribe/unsubscribe from event notifications. Invoked when event is raised.
    /// </summary>
    public event Action<EventArgs> Event
    {
      add
      {
        lock (_eventLock)
        {
          this._event += value;
        }
      }
      remove
      {
        lock (_eventLock)
        {
          this._event -= value;
        }
      }
    }

    /// <summary>
    /// Event Raiser
    /// </summary>
    public virtual void OnEvent()
    {
      this.OnEvent(new EventArgs());
    }

    /// <summary>
    /// Event Raiser
    /// </summary>
    /// <param name="e">Data to pass as arguments</param>
    public virtual void OnEvent(EventArgs e)
    {
      // The delegate is copied under the lock and invoked outside it, so a handler that subscribes
      // or unsubscribes cannot deadlock. A handler removed after the copy may still get this call.
      Action<EventArgs> handler;
      lock (_eventLock)
      {
        handler = this._event;
      }
      if (handler != null)
      { handler(e); }
    }
  }
}
