/*
 * IAsyncResult for the library's Begin/End operations. The producer finishes it exactly once with
 * Completed or Failed, which set a manual-reset event and then invoke the user callback. The
 * consumer calls End once, which returns or rethrows the stored exception and blocks on the event
 * if needed. Tag carries per-call data between the Begin and End sides.
 */
using System;
using System.Threading;
using YaRpc.InternalUtils;


namespace YaRpc.Tools
{
  public class YaRpcAsyncResult: IAsyncResult, IDisposable
  {
    private readonly AsyncCallback _asyncCallback;
    private readonly object _asyncState;
    private object _tag;
    private ManualResetEvent _asyncWaitHandle;
    private bool _isCompleted;
    private bool _completedSynchronously;
    private Exception _exception;
    bool _ended;
    
    bool _isDisposed;


    public YaRpcAsyncResult(
      AsyncCallback asyncCallback,
      object asyncState
    ): this (asyncCallback, asyncState, null)
    {
    }


    public YaRpcAsyncResult(
      AsyncCallback asyncCallback,
      object asyncState,
      object tag
    )
    {
      _asyncCallback = asyncCallback;
      _asyncState = asyncState;
      _tag = tag;

      _asyncWaitHandle = new ManualResetEvent(false);
      // Counted as synchronous until TrackSynchronousCompletion reports an asynchronous step; the
      // flag only ever goes from true to false.
      _completedSynchronously = true;
    }


    public object AsyncState { get { return _asyncState; } }
    public WaitHandle AsyncWaitHandle { get { return _asyncWaitHandle; } }
    public bool CompletedSynchronously { get { return _completedSynchronously; } }
    public bool IsCompleted { get { return _isCompleted; } }


    public object Tag
    {
      get
      {
        return _tag;
      }
      set
      {
        Interlocked.Exchange(ref _tag, value);
      }
    }


    /// <summary>
    /// Swaps the tag atomically and returns the previous value, so just one of several racing
    /// threads gets a given tag.
    /// </summary>
    public object ExchangeTag(object tag)
    {
      return Interlocked.Exchange(ref _tag, tag);
    }


    internal void Failed(Exception exception)
    {
      if (Log.Enabled) Log.Event("YaRpcAsyncResult - operation failed, invoking user callback ({0}).", _asyncCallback);
      if (exception == null) throw new ArgumentNullException("exception");

      lock (this)
      {
        if (_isDisposed) throw new ObjectDisposedException(GetType().FullName);
        // A second completion, through either Completed or Failed, throws, so each operation has a
        // single result.
        if (_isCompleted) throw new InvalidOperationException("The asynchronous operation is already completed.");

        _isCompleted = true;
        _exception = exception;

        _asyncWaitHandle.Set();
      }

      // The callback runs outside the lock and after the event is set, so it can call End without
      // blocking.
      InvokeAsyncCallback();
    }


    internal void Completed()
    {
      if (Log.Enabled) Log.Event("YaRpcAsyncResult - operation completed, invoking user callback ({0}).", _asyncCallback);

      lock (this)
      {
        if (_isDisposed) throw new ObjectDisposedException(GetType().FullName);
        if (_isCompleted) throw new InvalidOperationException("The asynchronous operation is already completed.");

        _isCompleted = true;

        _asyncWaitHandle.Set();
      }

      InvokeAsyncCallback();
    }


    private void InvokeAsyncCallback()
    {
      AsyncCallback callback = _asyncCallback;
      if (callback != null)
      {
        try
        {
          callback(this);
        }
        catch (Exception ex)
        {
          // A callback exception never reaches the completing thread, and a thread abort raised
          // there is cancelled.
          if (ex is ThreadAbortException) Thread.ResetAbort();

          if (Log.Enabled) Log.Event("YaRpcAsyncResult: User callback function thrown an exception (will be ignored): {0}", ex);
        }
      }
    }


    public void End()
    {
      lock (this)
      {
        if (_isDisposed) throw new ObjectDisposedException(GetType().FullName);
        if (_ended) throw new InvalidOperationException("The asynchrnous operation has been already ended.");
        _ended = true;

        if (_isCompleted)
        {
          // The stored exception is rethrown unchanged from End, on the thread that ends the
          // operation.
          if (_exception != null) throw _exception;
          else return;
        }
      }


      // The wait happens outside the lock so that Completed or Failed can take it. The exception
      // is stored before the event is set, so it is visible here.
      _asyncWaitHandle.WaitOne();


      if (_exception != null) throw _exception;
    }


    public static YaRpcAsyncResult GetFrom(IAsyncResult asyncResult)
    {
      if (asyncResult == null) throw new ArgumentNullException("asyncResult");

      YaRpcAsyncResult ar = asyncResult as YaRpcAsyncResult;
      if (ar == null) throw new ArgumentException("Invalid IAsyncResult supplied ('" + asyncResult.GetType().FullName + "').", "asyncResult");

      return ar;
    }


    public void TrackSynchronousCompletion(bool subOpCompletedSynchronously)
    {
      if (!subOpCompletedSynchronously) _completedSynchronously = false;
    }


    public AsyncCallback AsyncCallback { get { return _asyncCallback; } }


    public void Dispose()
    {
      if (_isDisposed) return;

      lock (this)
      {
        _isDisposed = true;

        if (_asyncWaitHandle != null)
        {
          // After disposal, End, Completed and Failed throw ObjectDisposedException.
          _asyncWaitHandle.Close();
          _asyncWaitHandle = null;
        }
      }
    }
  }
}
