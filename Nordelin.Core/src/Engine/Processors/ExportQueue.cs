/*
 * Treats an export request as pending when a request with the same path is already queued; a
 * request without a path throws ArgumentException.
 */
using System;
using Nordelin.Core.Engine.Processors.Models;

namespace Nordelin.Core.Engine.Processors
{
    public class ExportQueue : CloudActionQueue<ExportRequest>
    {
        public override bool IsPendingRequest(ExportRequest request)
        {
            if (!request.HavePath)
            {
                throw new ArgumentException("request has no path");
            }

            return IsQueuedByPath(request.Path);
        }
    }
}
