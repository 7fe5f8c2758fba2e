/*
 * Runs an iterator whose yielded integers are cumulative counts of finished operations to wait
 * for. It suspends the iterator until EndCallback has reported that many completions, then resumes
 * it. Execute starts the iterator and blocks for up to WaitTime milliseconds or until the iterator
 * ends. The counters are shared with callback threads under one lock, and ReleaseCounters zeroes
 * them.
 */
using System.Threading;
using System.Collections.Generic;
using System;
using ixtaNex;

namespace LandaRia.CimMonitor{
  public class AsyncEnumerator{
    private readonly object _numbersSynchandle = new object();
    IEnumerator<int> _enumerator;
    long _numberOfFinishedOperations = 0;
    long _numberOfPendingOperations = 0;
    public string Uid{get; set;}
    public string Entity{get; set;}
    public int WaitTime{get; set;}
    private static string TID = "AENU";
    AsyncCallback _callBack = null;
    EventWaitHandle _waitHandle;
    public void SetCallBack(AsyncCallback callBack){
      _callBack = callBack;
    }
    public AsyncCallback GetEndCallback(){
      return _callBack;
    }
    public long NumberOfFinishedOperations{
      get {
        lock(_numbersSynchandle){
          return _numberOfFinishedOperations;
        }
      }
    }
    public void Execute(IEnumerator<int> enumerator){
      // The manual-reset handle is set only when the iterator ends, so earlier resumes do not
      // release the wait.
      _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
      _enumerator = enumerator;
      ResumeIterator();
      // Returns after WaitTime milliseconds even if the iterator is still suspended.
      _waitHandle.WaitOne(WaitTime);
      NTrace.post(4, TID, (string.IsNullOrEmpty(Entity) ? "" : "[" + Entity + "] ") + "Execute exit for" + (string.IsNullOrEmpty(Uid) ? "" : " [" + Uid + "]"));
    }
    public void EndCallback(int count){
      bool needResume;
      lock(_numbersSynchandle){
        _numberOfFinishedOperations += count;
        NTrace.post(4, TID, (string.IsNullOrEmpty(Entity) ? "" : "[" + Entity + "] ") + "_numberOfFinishedOperations " + _numberOfFinishedOperations + " _numberOfPendingOperations " + _numberOfPendingOperations + (string.IsNullOrEmpty(Uid) ? "" : " [" + Uid + "]"));
        // For example, a yield of 3 sets pending to 3; two EndCallback(1) calls leave finished at
        // 2, so there is no resume; a third call reaches 3, clears pending and resumes. While
        // pending is 0, no completion resumes anything.
        needResume = _numberOfPendingOperations != 0 && _numberOfPendingOperations <= _numberOfFinishedOperations;
        if (needResume)
          _numberOfPendingOperations = 0;
      }
      if (needResume)
        ResumeIterator();
    }
    public void ReleaseCounters(){
      lock(_numbersSynchandle){
        _numberOfFinishedOperations = 0;
        _numberOfPendingOperations = 0;
      }
    }
    void ResumeIterator(){
      bool hasNext;
      int numberOfPendingOperations;
      while((hasNext = _enumerator.MoveNext())){
        numberOfPendingOperations = _enumerator.Current;
        lock(_numbersSynchandle){
          // A target that has already been met is skipped, and the loop goes on to the next yield.
          if(numberOfPendingOperations > _numberOfFinishedOperations) {
            _numberOfPendingOperations = numberOfPendingOperations;
            break;
          }
        }
      }
      if(!hasNext){
        _enumerator.Dispose();
        _waitHandle.Set();
      }
    }
  }
}
