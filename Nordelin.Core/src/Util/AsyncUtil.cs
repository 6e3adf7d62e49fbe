/*
 * Runs a delegate on another thread through its BeginInvoke, with overloads for zero to three
 * inputs, with or without a result. Each call passes the delegate as the async state, so the
 * completion handler can cast it back, call EndInvoke, and then run the optional callback with the
 * result. An exception thrown by the delegate is rethrown by EndInvoke inside that handler on the
 * worker thread, and the callback is then skipped.
 */
using System;

namespace Nordelin.Core.Util
{
    public static class AsyncUtil
    {
        public static void CallAsync(Action action)
        {
            AsyncUtil.CallAsync(action, null);
        }
        
        public static void CallAsync(Action action, Action callback)
        {           
            // Each BeginInvoke needs a matching EndInvoke, and this is where the action's
            // exception, if any, comes back.
            action.BeginInvoke(delegate(IAsyncResult ar)
            {
                ((Action)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback();
                    
            }, action);
        }

        public static void CallAsync<T>(Func<T> action)
        {
            // The typed null keeps overload resolution on the Func<T> overload that takes an
            // Action<T> callback.
            AsyncUtil.CallAsync(action, (Action<T>)null);
        }

        /// <summary>
        /// BeginInvoke does not wait for the delegate, so the value returned is the local as it
        /// stands at that moment. The handler assigns the delegate's result to that local later,
        /// and only the callback is sure to receive it.
        /// </summary>
        public static T CallAsync<T>(Func<T> action, Action<T> callback)
        {
            T result = default(T);

            action.BeginInvoke(delegate(IAsyncResult ar)
            {
                // Runs on the worker thread after the delegate finishes.
                result = ((Func<T>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback(result);

            }, action);

            return result;
        }

        public static void CallAsync<T>(Action<T> action, T input)
        {
            AsyncUtil.CallAsync(action, input, null);
        }
        
        public static void CallAsync<T>(Action<T> action, T input, Action callback)
        {           
            action.BeginInvoke(input, delegate(IAsyncResult ar)
            {
                ((Action<T>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback();
                    
            }, action);
        }

        //
        // Without Callback Method - returns result
        // 

        public static R CallAsync<U, V, R>(Func<U, V, R> action, 
            U inputA,
            V inputB)
        {
            return AsyncUtil.CallAsync(action, inputA, inputB, null);
        }

        /// <summary>
        /// Returns the result in the same way as the Func&lt;T&gt; overload, so the delegate's
        /// value reliably reaches only the callback.
        /// </summary>
        public static R CallAsync<U, V, R>(Func<U, V, R> action, 
            U inputA,
            V inputB, 
            Action<R> callback)
        {
            R result = default(R);

            action.BeginInvoke(inputA, inputB, delegate(IAsyncResult ar)
            {
                result = ((Func<U, V, R>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback(result);

            }, action);

            return result;
        }

        public static R CallAsync<U, V, W, R>(Func<U, V, W, R> action, 
            U inputA,
            V inputB,
            W inputC)
        {
            return AsyncUtil.CallAsync(action, inputA, inputB, inputC, null);
        }

        /// <summary>
        /// Same result handling as the two-input overload, with one more input.
        /// </summary>
        public static R CallAsync<U, V, W, R>(Func<U, V, W, R> action, 
            U inputA,
            V inputB,
            W inputC,
            Action<R> callback)
        {
            R result = default(R);

            action.BeginInvoke(inputA, inputB, inputC, delegate(IAsyncResult ar)
            {
                result = ((Func<U, V, W, R>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback(result);

            }, action);

            return result;
        }

        public static void CallAsync<U, V>(Action<U, V> action, 
            U inputA, 
            V inputB)
        {
            AsyncUtil.CallAsync(action, inputA, inputB, null);
        }
        
        public static void CallAsync<U, V>(Action<U, V> action, 
            U inputA, 
            V inputB,
            Action callback)
        {           
            action.BeginInvoke(inputA, inputB, delegate(IAsyncResult ar)
            {
                ((Action<U, V>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback();
                    
            }, action);
        }

        //
        // Without Callback Method - returns result
        // 

        public static V CallAsync<U, V>(Func<U, V> action, 
            U inputA)
        {
            return AsyncUtil.CallAsync(action, inputA, null);
        }

        /// <summary>
        /// Same result handling as the other Func overloads; the single-input overload without a
        /// callback passes null here.
        /// </summary>
        public static R CallAsync<U, R>(Func<U, R> action, 
            U inputA,
            Action<R> callback)
        {
            R result = default(R);

            action.BeginInvoke(inputA, delegate(IAsyncResult ar)
            {
                result = ((Func<U, R>)ar.AsyncState).EndInvoke(ar);

                if (callback != null)
                    callback(result);

            }, action);

            return result;
        }
    }
}
