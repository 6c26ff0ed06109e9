/*
 * Delivers responses from a native completion callback to managed handlers registered per request
 * ID, on a background worker thread. CallBackMgr.DKCallback copies each response and passes it to
 * EnqueueTask, which adds it under _locker to a static queue and signals an auto-reset event. Work
 * takes one response at a time, runs the registered success or failure handler and then removes
 * the registration. A response whose handler is not registered yet goes back into the queue until
 * AddCallBackFunc signals the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Concurrent;

using Diskeeper.Core;


namespace IxtaNex
{
    /// <summary>
    /// Receives the response status and its content, which is the copied byte array, or null when
    /// the response had none.
    /// </summary>
    public delegate void Action1(int status, object obj);

    public class CallBackMgr
    {
        private object thisLock = new Object();

        /// <summary>
        /// Copies contentSize bytes from the native pointer into a new managed array. A response
        /// with status 0 and no bytes is dropped and never reaches a handler. The return value is 0
        /// on every path.
        /// </summary>
        public UInt32 DKCallback(UInt64 requestUID, int status, string contentType, int contentSize, IntPtr content)
        {
            CommManager commManager = CommManager.GetInstance();

            ResponseCom response = new ResponseCom();

            response.requestUID = requestUID;
            response.status = status;
            response.contentType = contentType;
            response.contentSize = contentSize;

            if (contentSize > 0)
            {
                response.content = new byte[contentSize];
                Marshal.Copy(content, response.content, 0, contentSize);
            }

            if (response.content != null || status != 0)
            {
                lock (thisLock)
                {
                    commManager.EnqueueTask(response);
                }
            }

            return 0;
        }
    }

    public class ResponseCom
    {
        public UInt64 requestUID;
        public int status;
        public string contentType;
        public int contentSize;
        public Byte[] content;
    }

    /// <summary>
    /// The one-argument constructor leaves FailureCallback null, so every status then goes to the
    /// success handler.
    /// </summary>
    public class ResponseCallbacks
    {
        private Action1 _callbackSuccess;
        public Action1 SuccessCallback
        {
            get
            {
                return _callbackSuccess;
            }
        }

        private Action1 _callbackFailure;
        public Action1 FailureCallback
        {
            get
            {
                return _callbackFailure;
            }
        }

        public ResponseCallbacks(Action1 cb)
        {
            _callbackSuccess = cb;
            _callbackFailure = null;
        }
        public ResponseCallbacks(Action1 cbSuccess, Action1 cbFail)
        {
            _callbackSuccess = cbSuccess;
            _callbackFailure = cbFail;
        }
    }


    /// <summary>
    /// The queue is static and shared by every instance's worker, while the registrations in
    /// _callBackFunc belong to one instance.
    /// </summary>
    public class CommManager
    {
        ConcurrentDictionary<UInt64, ResponseCallbacks> _callBackFunc = new ConcurrentDictionary<UInt64, ResponseCallbacks>();
        public static Queue<ResponseCom> _responseComList = new Queue<ResponseCom>();
        /// <summary>
        /// Each Set releases one waiting WaitOne; a Set with no waiter stays signalled until the
        /// next wait.
        /// </summary>
        private EventWaitHandle _wh = new AutoResetEvent(false);
        private readonly object _locker = new object();
        private Thread _worker;
        private volatile bool _stop;
        private static CommManager _commManager = new CommManager();

        public static CommManager GetInstance()
        {

            if (_commManager == null) { _commManager = new CommManager(); }
            return _commManager;
        }


        /// <summary>
        /// Every construction starts its own background worker thread.
        /// </summary>
        public CommManager()
        {
            _stop = false;
            _worker = new Thread(Work){Name = "CommManager", IsBackground = true};

            _worker.Start();
        }
        ~CommManager()
        {
            Stop();
            _worker.Join();
            _wh.Close();
        }


        /// <summary>
        /// The Set wakes a waiting worker so that the loop checks _stop again.
        /// </summary>
        public void Stop()
        {
            _stop = true;
            _wh.Set();
        }


        /// <summary>
        /// A duplicate Id is logged and the earlier handlers are kept. The Set lets the worker
        /// retry a response that is already queued for this Id.
        /// </summary>
        public void AddCallBackFunc(UInt64 Id, Action1 func)
        {
            if (!_callBackFunc.TryAdd(Id, new ResponseCallbacks(func)))
            {
                LogHelper.Log("Added new Callback failed!");
            }

            _wh.Set();
        }

        public void AddCallBackFunc(UInt64 Id, Action1 funcSuccess, Action1 funcFail)
        {
            if (!_callBackFunc.TryAdd(Id, new ResponseCallbacks(funcSuccess, funcFail)))
            {
                LogHelper.Log("Added new Callback failed!");
            }

            _wh.Set();
        }

        /// <summary>
        /// Takes a response under _locker but runs handlers outside it, so EnqueueTask is not
        /// blocked while a handler runs. A null entry taken from the queue ends the loop.
        /// </summary>
        private void Work()
        {
            ResponseCom task;
            while (!_stop)
            {
                task = null;
                LogHelper.Log("Before: CommManager.Work() 1");

                lock (_locker)
                {
                    LogHelper.Log("In:     CommManager.Work() 1");
                    if (_responseComList.Count > 0)
                    {
                        task = _responseComList.Dequeue();
                        if (task == null)
                        {
                            LogHelper.Log("After:  CommManager.Work() 1 - Task null");
                            break;
                        }
                    }
                }

                LogHelper.Log("After:  CommManager.Work() 1");

                // Process task
                if (task != null)
                {
                    // A nonzero status goes to the failure handler only if one is registered;
                    // otherwise the success handler runs. The entry is then removed, so each
                    // registration serves one response.
                    if (_callBackFunc.ContainsKey(task.requestUID))
                    {
                        ResponseCallbacks cb = _callBackFunc[task.requestUID];
                        if (task.status != 0 && cb.FailureCallback != null)
                            cb.FailureCallback(task.status, task.content);
                        else
                            cb.SuccessCallback(task.status, task.content);
                        cb = null;

                        if (!_callBackFunc.TryRemove(task.requestUID, out cb))
                        {
                            LogHelper.Log("TryRemove new Callback failed!");
                        }
                    }
                    else
                    {
                        LogHelper.Log("Before: CommManager.Work() 2");

                        bool waiting;
                        lock (_locker)
                        {
                            LogHelper.Log("In:     CommManager.Work() 2");
                            // The unmatched response goes to the back, so the responses behind it
                            // are reached first.
                            _responseComList.Enqueue(task);
                            // Wait for a callback only while no queued response has one
                            waiting = !_responseComList.Any(r => _callBackFunc.ContainsKey(r.requestUID));
                        }

                        LogHelper.Log("After:  CommManager.Work() 2");

                        // Example: with queue [A] and no handler for A, the worker waits. Once
                        // AddCallBackFunc registers A and signals, A is dequeued again and
                        // dispatched.
                        if (waiting)
                            _wh.WaitOne();
                    }

                }
                else
                    _wh.WaitOne();
            }
        }


        /// <summary>
        /// Signals after releasing the lock. If the worker is already running, the event stays set
        /// and its next WaitOne returns at once.
        /// </summary>
        public void EnqueueTask(ResponseCom item)
        {
            LogHelper.Log("Before: CommManager.EnqueueTask()");

            lock (_locker)
            {
                LogHelper.Log("In:     CommManager.EnqueueTask()");
                _responseComList.Enqueue(item);
            }

            LogHelper.Log("After:  CommManager.EnqueueTask()");
            _wh.Set();
        }
    }
}
