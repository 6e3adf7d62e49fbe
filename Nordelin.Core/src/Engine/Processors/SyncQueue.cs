/*
 * A sync request counts as pending when one with the same object id is already queued; a request
 * without an object id throws ArgumentException.
 */
using Nordelin.Core.Engine.Processors.Models;
using System;

namespace Nordelin.Core.Engine.Processors
{
  public class SyncQueue : CloudActionQueue<SyncRequest>
  {
    public override bool IsPendingRequest(SyncRequest request)
    {
      if (request.HaveObjectId == false)
        throw new ArgumentException("request has no object id");

      return this.IsQueuedByObjectId(request.ObjectId);
    }
  }
}
