/*
 * Tracks cloud action requests as they move from pending to processing to complete, with lookup
 * indexes by path and by object id. A single ReaderWriterLock guards all five collections: lookups
 * and counts take the reader lock, and every method that changes the collections takes the writer
 * lock. A request is normally added with AddRequest, taken in arrival order by GetNextRequest,
 * marked done by CompleteRequest and finally dropped from all lists and indexes by RemoveRequest.
 * Subclasses supply IsPendingRequest to refuse duplicates of work that is already queued.
 */
using System.Collections.Generic;
using System.Threading;
using Nordelin.Core.Engine.Processors.Models;

namespace Nordelin.Core.Engine.Processors
{
    public abstract class CloudActionQueue<T> where T : CloudActionRequest
    {
        private readonly ReaderWriterLock _rwl = new ReaderWriterLock();

        /// <summary>
        /// Check if the request is pending for a better status prediction at the call time
        /// For example liveSync pend request, we should not return a download request as download pending 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public abstract bool IsPendingRequest(T request);

        /// <summary>
        /// This method resets the object state.
        /// </summary>
        public void Initialize()
        {
            // All lists and both indexes are cleared under one writer lock, so no reader can
            // observe a half-reset queue.
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                _pendingRequests.Clear();
                _processingRequests.Clear();
                _completeRequests.Clear();
                _pathMap.Clear();
                _objectIdMap.Clear();
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// This method removes any pending and processing requests and returns them.
        /// </summary>
        /// <returns>pending and processing requests</returns>
        public List<T> CancelRequests()
        {
            _rwl.AcquireWriterLock(Timeout.Infinite);
            List<T> cancelledRequests;
            try
            {
                // The existing pending list object is handed to the caller and a new one takes its
                // place, which is why _pendingRequests is not readonly; completed requests are
                // appended too, after the processing ones.
                cancelledRequests = _pendingRequests;

                // add the incomplete requests to our pending list
                cancelledRequests.AddRange(_processingRequests);
                cancelledRequests.AddRange(_completeRequests);
                _pendingRequests = new List<T>();
                _processingRequests.Clear();
                _completeRequests.Clear();
                _pathMap.Clear();
                _objectIdMap.Clear();
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
            return cancelledRequests;
        }

        public void RemoveRequest(T request)
        {
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Index entries are removed by key, so if a later request with the same path or
                // object id replaced this one in an index, that newer entry goes as well.
                if (!string.IsNullOrEmpty(request.Path)) _pathMap.Remove(request.Path);
                if (!string.IsNullOrEmpty(request.ObjectId)) _objectIdMap.Remove(request.ObjectId);
                _completeRequests.Remove(request);
                _pendingRequests.Remove(request);
                _processingRequests.Remove(request);
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        public int GetPendingRequestCount()
        {
            _rwl.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return _pendingRequests.Count;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Counts pending plus processing requests; requests marked complete but not yet removed
        /// are excluded.
        /// </summary>
        public int GetIncompletedRequestCount()
        {
            _rwl.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return _pendingRequests.Count + _processingRequests.Count;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        public T GetNextRequest()
        {
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Requests are served first in, first out, and an empty queue yields null.
                if (_pendingRequests.Count > 0)
                {
                    T request = _pendingRequests[0];
                    _processingRequests.Add(request);
                    _pendingRequests.RemoveAt(0);
                    return request;
                }
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
            return null;
        }

        /// <summary>
        /// Moves the request to the complete list and records its outcome. Its index entries stay,
        /// so path and object-id lookups keep finding it until RemoveRequest is called.
        /// </summary>
        public void CompleteRequest(T request, bool success)
        {
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                request.Complete = true;
                request.Status = success;
                _completeRequests.Add(request);
                _processingRequests.Remove(request);
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// IsPendingRequest is called while the writer lock is held.
        /// </summary>
        public void AddRequest(T request)
        {
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // eg. we don't want to add two dist-sync-down requests but we want to allow adding a 
                // dist-sync-down and live-sync-down
                if (IsPendingRequest(request))
                {
                    return;
                }

                _pendingRequests.Add(request);
                // A later request with the same path or object id takes over the index entry from
                // the earlier one.
                if (!string.IsNullOrEmpty(request.Path)) _pathMap[request.Path] = request;
                if (!string.IsNullOrEmpty(request.ObjectId)) _objectIdMap[request.ObjectId] = request;
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// A completed request that has not been removed still counts as queued here;
        /// IsPendingByPath is the variant that excludes completed ones.
        /// </summary>
        public bool IsQueuedByPath(string path, out double progress)
        {
            T request = GetRequestByPath(path);
            progress = request != null ? request.Progress : 0;
            return request != null;
        }
        public bool IsQueuedByPath(string path)
        {
            return GetRequestByPath(path) != null;
        }

        public bool IsPendingByPath(string path, out double progress)
        {
            T request = GetRequestByPath(path);
        
            if (request == null || request.Complete)
            {
                progress = 0;
                return false;
            }
            progress = request.Progress;
            return true;
        }

        protected bool IsQueuedByObjectId(string objectId)
        {
            return GetRequestByObjectId(objectId) != null;
        }
        public bool IsQueuedByObjectId(string objectId, out double progress)
        {
            T request = GetRequestByObjectId(objectId);
            progress = request != null ? request.Progress : 0;
            return request != null;
        }

        private readonly List<T> _completeRequests = new List<T>();
        private readonly Dictionary<string, T> _objectIdMap = new Dictionary<string, T>();

        private readonly Dictionary<string, T> _pathMap = new Dictionary<string, T>();
        private List<T> _pendingRequests = new List<T>();

        private readonly List<T> _processingRequests = new List<T>();

        /// <summary>
        /// A null or empty path returns null without taking the lock; otherwise the result is
        /// whatever request the path index holds, complete or not.
        /// </summary>
        public T GetRequestByPath(string path)
        {

            if (string.IsNullOrEmpty(path)) return null;

            _rwl.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return _pathMap.ContainsKey(path) ? _pathMap[path] : null;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        private T GetRequestByObjectId(string objectId)
        {
            if (string.IsNullOrEmpty(objectId))
                return null;

            _rwl.AcquireReaderLock(Timeout.Infinite);

            try
            {
                return _objectIdMap.ContainsKey(objectId) ? _objectIdMap[objectId] : null;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Writes Progress without taking the lock. The ratio is computed in floating point:
        /// current 3 and total 4 give 0.75, and total 0 gives infinity or NaN rather than an
        /// exception.
        /// </summary>
        public void UpdateProgress(T request, int current, int total)
        {
            request.Progress = (current / (double)total);
        }
    }
}
