/*
 * Declares a disposable task that runs through the Begin/End asynchronous invocation pattern.
 */
using System;

namespace ixtaNex.CmdServer
{
  internal interface IAsyncTask<TResult> : IDisposable
  {
    IAsyncResult BeginInvoke(AsyncCallback TaskDone, object state);
    TResult EndInvoke(IAsyncResult result);
    bool HasResult
    {
      get;
    }
  }
}
