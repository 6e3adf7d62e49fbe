/*
 * Records which sync requests have complete node trees, and every method locks the set. Initialize
 * empties it, MarkTreeAsComplete adds requests, and IsNodeTreeComplete tests whether a request is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Nordelin.Core.Engine.Processors.Models;

namespace Nordelin.Core.Engine.Processors
{
    public class SyncHistoryCache
    {
        #region private members

        /// <summary>
        /// SyncRequestCompare makes lookups match on the object ID and all four tier bounds, not on
        /// reference identity.
        /// </summary>
        private readonly HashSet<SyncRequest> _requests = new HashSet<SyncRequest>(new SyncRequestCompare());

        #endregion private members

        #region interface

        public void Initialize()
        {
            lock (_requests)
            {
                _requests.Clear();
            }
        }

        public void MarkTreeAsComplete(List<SyncRequest> requests)
        {
            lock (_requests)
            {
                _requests.UnionWith(requests);
            }
        }

        public bool IsNodeTreeComplete(SyncRequest request)
        {
            bool result;

            lock (_requests)
            {
                result = _requests.Contains(request);
            }

            return result;
        }

        #endregion interface
    }
}
