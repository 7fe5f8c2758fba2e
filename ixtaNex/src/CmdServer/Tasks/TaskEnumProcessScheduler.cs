using System;
using System.Collections.Generic;
using System.Threading;

namespace ixtaNex.CmdServer.Tasks
{
  /// <summary>
  /// Синглетон.
  /// Q задач - энумераторов. Энум посредством yield переключает задачу на время ожидания. 
  /// При достижении энума в состояние Completed (после очередного MoveNext()) задача исключается Q.
  /// Использует один объект Timer, создающийся на время ожидания выполнения итераций. 
  /// При добавлении новой задачи в Q интервал времени до первой итерации определяется 
  /// значением IterationTimeoutMs. Перед завершением итерации интервал времени до следующей 
  /// итерации так же определяется значением IterationTimeoutMs.
  /// Если после очередной итерации Q пуст, т.е. все задачи выполнились, то Timer уничтожается.
  /// Любая операция с Q синхронизируется.
  /// </summary>
  internal static class TaskEnumProcessScheduler
  {
    private static readonly object Lock;
    private static readonly string TID;
    private static Timer Timer;
    /// <summary>
    /// Интервал таймера управляющего обходом задач единственный на все задачи, без обратной связи 
    /// со временем выполнения самих задач.
    /// </summary>
    internal const int DefaultIterationTimeout = 5000;
    /// <summary>
    /// Read and written through Volatile/Interlocked, so the interval can change without taking
    /// Lock; the new value applies from the next scheduled tick.
    /// </summary>
    private static int IterationTimeoutMilliseconds = DefaultIterationTimeout;
    private static LinkedList<TaskWrapper> TaskQ;

    static TaskEnumProcessScheduler()
    {
      TID = "TSHED";
      TaskQ = new LinkedList<TaskWrapper>();
      // The lock object is the list's own SyncRoot, so any code that locks the collection directly
      // is serialized with this scheduler.
      Lock = ((System.Collections.ICollection)TaskQ).SyncRoot;
    }

    /// <summary>
    /// Интервал выполнения задач итератором за раз. Реализовано без обратной связи со временем выполнения самих задач.
    /// Т.е. фактически это мин интервал повторения итераций, отсюда немного шероховатое название.
    /// </summary>
    public static int IterationTimeoutMs
    {
      get
      {
        return Thread.VolatileRead(ref IterationTimeoutMilliseconds);
      }
      set
      {
        // Values below 1000 ms are rejected, so a tick is never rescheduled more often than once a
        // second.
        if(value < 1000)
        {
          throw new ArgumentException("Value must be greater than 1000.");
        }
        Interlocked.Exchange(ref IterationTimeoutMilliseconds, value);
      }
    }

    /// <summary>
    /// Добавляет энумератор задачи в Q.
    /// Каждая итерация энумератора является квантом обработки, 
    /// очередная итерация выполняется через интервал IterationTimeoutMs.
    /// </summary>
    /// <param name="taskEnum"></param>
    public static void ScheduleAsyncTaskEnum<T>(IEnumerator<int> taskEnum)
    {
      if(taskEnum == null)
      {
        throw new ArgumentNullException("taskEnum");
      }
      lock(Lock)
      {
        NTrace.post(3, TID, "Add task enumProcess to Q.");
        TaskQ.AddLast(new TaskWrapper(taskEnum));
        // Only one timer exists at a time; when tasks are added while it runs, they simply join
        // the queue and are picked up on the next tick.
        if(Timer == null)
        {
          int dueTime = IterationTimeoutMs;
          NTrace.post(3, TID, "Create timer. dueTime (ms): " + dueTime);          
          // One-shot timer (period Infinite): the next tick is scheduled only after the current
          // pass finishes, so ticks never overlap.
          Timer = new Timer(EnumState, null, dueTime, Timeout.Infinite);
        }
      }
    }

    private static void EnumState(Object state)
    {
      TaskWrapper[] taskQArray;
      // Копируем в локальный массив, обход задач выполняется вне блокировки.
      lock(Lock)
      {
        // The snapshot lets tasks run outside the lock, so new tasks can be queued while others
        // iterate; tasks added mid-pass first run on the next tick.
        taskQArray = new TaskWrapper[TaskQ.Count];
        TaskQ.CopyTo(taskQArray, 0);
      }
      // Обходим задачи и управляем их процессингом
      for(int i = 0; i < taskQArray.Length; i++)
      {
        TaskWrapper taskElement = taskQArray[i];
        // A task that finishes or throws is marked Completed here and its enumerator disposed at
        // once, but it leaves the queue only in the locked sweep below.
        if(!taskElement.IterateProgress())
        {
          taskElement.Dispose();
        }
      }
      // Проверяем все ли задачи выполнены и удаляем выполненные задачи вне энумератора
      lock(Lock)
      {
        LinkedListNode<TaskWrapper> node = TaskQ.First;
        while(node != null)
        {
          // Advance before Remove, because removing a node clears its Next link.
          LinkedListNode<TaskWrapper> nodeTemp = node;
          node = node.Next;
          if(nodeTemp.Value.Completed)
          {
            NTrace.post(3, TID, "Remove task enumProcess from Q.");
            TaskQ.Remove(nodeTemp);
          }
        }
        int taskQCount = TaskQ.Count;
        NTrace.post(3, TID, "Q size = " + taskQCount);
        if(taskQCount > 0)
        {
          int iterationTimeout = IterationTimeoutMs;
          NTrace.post(3, TID, "Shedule next iteration. dueTime (ms): " + iterationTimeout);
          // Timer is non-null here because it is only cleared in the branch below, under the same
          // lock.
          Timer.Change(iterationTimeout, Timeout.Infinite);
        } else
        {
          // Clearing the field under the lock makes the next ScheduleAsyncTaskEnum create a fresh
          // timer instead of reusing a disposed one.
          Timer timer = Timer;
          Timer = null;
          NTrace.post(3, TID, "Q empty. Dispose timer.");
          timer.Dispose();
        }
      }
    }

    private sealed class TaskWrapper : IDisposable
    {
      private bool _completed;
      private IEnumerator<int> _taskEnum;
      private int _iterationCount;

      public TaskWrapper(IEnumerator<int> taskEnum)
      {
        _iterationCount = 0;
        _taskEnum = taskEnum;
        _completed = false;
      }
      public int IterationCount
      {
        get
        {
          return _iterationCount;
        }
      }

      public bool Completed
      {
        get
        {
          return _completed;
        }
      }

      public IEnumerator<int> TaskEnum
      {
        get
        {
          return _taskEnum;
        }
      }

      /// <summary>
      /// Returns true while the enumerator yields; once it ends or throws, the task stays completed
      /// and MoveNext is never called again.
      /// </summary>
      public bool IterateProgress()
      {
        if(!_completed && SafeTaskEnumMoveNext())
        {
          _iterationCount ++;
          return true;
        }
        _completed = true;
        return false;
      }

      public void Dispose()
      {
        // Disposes only after completion and only once, since the field is nulled first;
        // exceptions from the enumerator's Dispose are swallowed.
        if(_completed && _taskEnum != null)
        {
          IDisposable i = _taskEnum;
          _taskEnum = null;
          try
          {
            i.Dispose();
          }
          catch(Exception)
          {
          }
        }
      }

      private bool SafeTaskEnumMoveNext()
      {
        try
        {
          return _taskEnum.MoveNext();
        }
        catch(Exception e)
        {
          // An exception inside a task is logged and treated as completion, so one failing task
          // cannot stop the pass over the others.
          NTrace.post(1, TaskEnumProcessScheduler.TID, e.ToString());
          return false;
        }
      }
    }
  }
}
