/*
 * Treats a commit request as pending when a request with the same path is already queued; a
 * request without a path throws ArgumentException.
 */
using System;
using Nordelin.Core.Engine.Processors.Models;

namespace Nordelin.Core.Engine.Processors
{
    public class CommitQueue : CloudActionQueue<CommitRequest>
    {
        public override bool IsPendingRequest(CommitRequest request)
        {
            if (!request.HavePath)
            {
                throw new ArgumentException("request has no path");
            }

            return IsQueuedByPath(request.Path);
        }
    }
}
