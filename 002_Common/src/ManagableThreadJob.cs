/*
 * Runs a subclass's JobProc once on its own thread and tracks it through Idle, Running, Paused and
 * Finished. Start launches the thread and waits briefly until it reports Running. The worker then
 * raises OnStart, runs JobProc and raises OnFinish, sending these callbacks through
 * SyncronizedCall onto a WinForms control's thread or a WPF dispatcher when one is set. Pause and
 * Resume share one semaphore slot with the job's EnterPausableSection and LeavePausableSection
 * calls, and Stop sets an event the job polls through IsStopping. Exceptions go to OnJobException
 * and then, unless suppressed, to the static OnUnhandledException, or they are rethrown.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// The state moves Idle, Running, optionally Paused and back, then Finished, and the class
    /// stores and compares one value at a time.
    /// </summary>
    [Flags]
    public enum ManageableThreadJobState
    {
        Idle = 0,
        Running = 1,
        Paused = 2,
        Finished = 4
    }

    /// <summary>
    /// Stop and IsStopable look for this attribute by reflection. Because it is inherited,
    /// subclasses of a marked class can also be stopped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ManageableJobStopableAttribute : Attribute
    {
        public ManageableJobStopableAttribute()
            : base()
        {
        }
    }

    /// <summary>
    /// Pause looks for this attribute by reflection and throws without it. Because it is inherited,
    /// subclasses of a marked class can also be paused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited=true)]
    public class ManageableJobPausableAttribute : Attribute
    {
        public ManageableJobPausableAttribute()
            : base()
        {
        }
    }

    /// <summary>
    /// Subclasses implement JobProc, expose Start through their own method and add the attributes
    /// to allow Stop or Pause. An instance runs once, because its thread is created in the
    /// constructor and Start requires the Idle state.
    /// </summary>
    public abstract class ManagableThreadJob
    {
        public delegate void OnStartProc(ManagableThreadJob Job);
        public delegate void OnFinishProc(ManagableThreadJob Job);
        public delegate void OnJobExceptionProc(ManagableThreadJob Job, Exception Exception);
        public delegate void OnPauseProc(ManagableThreadJob Job);
        public delegate void OnResumeProc(ManagableThreadJob Job);
        public delegate void OnStopQueryProc(ManagableThreadJob Job);

        /// <summary>
        /// Static, so it is shared by every job. It receives exceptions from callbacks and
        /// unsuppressed JobProc exceptions, and when it has no subscriber those exceptions are
        /// rethrown instead.
        /// </summary>
        public static event OnJobExceptionProc OnUnhandledException;

        /// <summary>
        /// Stays Incomplete until the thread ends. Stop sets Stopped, a JobProc exception sets
        /// UnhandledException, and any other ending becomes Normal.
        /// </summary>
        public enum JobCompleteonStatus
        {
            Incomplete,
            Normal,
            Stopped,
            UnhandledException
        }

        private ManageableThreadJobState __State = ManageableThreadJobState.Idle;
        /// <summary>
        /// Manual reset and set once at the end, so every current and later WaitCompletion call
        /// returns.
        /// </summary>
        private System.Threading.EventWaitHandle __FinishEvent = new System.Threading.EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Manual reset, so once Stop has set it IsStopping stays true.
        /// </summary>
        private System.Threading.EventWaitHandle __StopEvent = new System.Threading.EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// One slot, free at first. The worker holds it inside a pausable section, and Pause holds
        /// it until Resume releases it.
        /// </summary>
        private System.Threading.Semaphore __PauseSemaphore = new System.Threading.Semaphore(1, 1);
        private bool __SuppressJobException = false;
        private JobCompleteonStatus __CompleteonStatus = JobCompleteonStatus.Incomplete;

        /// <summary>
        /// Auto reset, signaled once by the worker after the state becomes Running, which releases
        /// the wait in Start.
        /// </summary>
        private System.Threading.AutoResetEvent startedEvent = new System.Threading.AutoResetEvent(false);

        public event OnFinishProc OnFinish;
        public event OnStartProc OnStart;
        public event OnJobExceptionProc OnJobException;
        public event OnPauseProc OnPause;
        public event OnResumeProc OnResume;
        public event OnStopQueryProc OnStopQuery;

        /// <summary>
        /// Serializes both sync-target setters with SyncronizedCall, so the target can't change in
        /// the middle of a callback.
        /// </summary>
        private System.Threading.Semaphore __SyncControlSemaphore = new System.Threading.Semaphore(1, 1);
        private Control __SyncronizationControl = null;
        private Dispatcher __WPFSyncronizationDispatcher = null;

        /// <summary>
        /// Each event starts with the matching virtual DoOn method as its handler, so subclasses
        /// can override instead of subscribing, and Pause, Resume and Stop can invoke the events
        /// directly. Creating the thread here lets Priority and SetAppartmentState be set before
        /// Start.
        /// </summary>
        public ManagableThreadJob()
        {
            __TargetThread = new Thread(__ThreadProc);
            OnFinish = new OnFinishProc(DoOnFinish);
            OnStart = new OnStartProc(DoOnStart);
            OnJobException = new OnJobExceptionProc(DoOnJobException);
            OnPause = new OnPauseProc(DoOnPause);
            OnResume = new OnResumeProc(DoOnResume);
            OnStopQuery = new OnStopQueryProc(DoOnStopQuery);
        }

        /// <summary>
        /// It is used to prevent directly invoke "OnFinishProc", "OnStartProc", "OnJobExceptionProc", "OnPauseProc", "OnResumeProc" and "OnStopQueryProc" 
        /// to have cross-thread access and make sure all that cross-thread calls are synchronized in the form thread.
        /// </summary>
        public Control SyncronizationControl
        {
            get
            {
                return __SyncronizationControl;
            }
            set
            {
                __SyncControlSemaphore.WaitOne();
                // The control and the dispatcher exclude each other, so setting either clears the
                // other.
                __WPFSyncronizationDispatcher = null;
                // The control replaced no longer clears the field when it is disposed.
                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                __SyncronizationControl = value;

                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed += new EventHandler(__SyncronizationControl_Disposed);

                __SyncControlSemaphore.Release();
            }
        }

        public Dispatcher WPFSyncronizationDispatcher
        {
            get
            {
                return __WPFSyncronizationDispatcher;
            }
            set
            {
                __SyncControlSemaphore.WaitOne();
                __WPFSyncronizationDispatcher = value;
                if (__SyncronizationControl != null)
                {
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                    __SyncronizationControl = null;
                }
                __SyncControlSemaphore.Release();
            }
        }

        public ManageableThreadJobState State { get { return __State; } }

        void __SyncronizationControl_Disposed(object sender, EventArgs e)
        {
            __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
            __SyncronizationControl = null;
        }

        /// <summary>
        /// Runs on the worker thread. Stop and Pause affect it only through IsStopping checks and
        /// pausable sections inside it.
        /// </summary>
        protected abstract void JobProc(Object Context);
        protected virtual void DoOnFinish(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnStart(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnStopQuery(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnResume(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnPause(ManagableThreadJob Job)
        {
        }

        protected virtual void DoOnJobException(ManagableThreadJob Job, Exception Exception)
        {
        }

        #region Thread

        protected System.Threading.Thread __TargetThread;

        public System.Threading.ThreadPriority Priority
        {
            set
            {
                // Forwards to the worker thread, which exists from construction, so the priority
                // can be set before Start.
                __TargetThread.Priority = value;
            }

            get
            {
               return  __TargetThread.Priority;
            }
        }

        #endregion

        protected void Start(Object Context)
        {
            // Only an Idle job can start, so a second Start throws because the state has already
            // left Idle.
            if (__State != ManageableThreadJobState.Idle)
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Start called, but state is " + __State.ToString());

            // The thread takes the concrete type's name, so a subclass named CopyJob runs on a
            // thread named CopyJob.
            __TargetThread.Name = this.GetType().Name;
            __TargetThread.Start(Context);
            // Waits at most 2000 ms for the worker to reach Running. The result is not checked, so
            // Start can return before the thread has run.
            startedEvent.WaitOne(2000, false);
        }

        public void Pause()
        {
            if (this.GetType().GetCustomAttributes(typeof(ManageableJobPausableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not pausable");

            if (__State != ManageableThreadJobState.Running)
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Pause called, but state is " + __State.ToString());

            // Blocks until the worker is outside any pausable section. Holding the slot then makes
            // the worker's next EnterPausableSection wait, and the state changes only after the
            // slot is taken.
            __PauseSemaphore.WaitOne();
            __State = ManageableThreadJobState.Paused;
            // Invoked directly on the caller's thread, not through SyncronizedCall.
            OnPause.Invoke(this);
        }

        public void Resume()
        {
            if (__State != ManageableThreadJobState.Paused)
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Resume called, but state is " + __State.ToString());

            // Releasing the slot that Pause took lets a worker blocked in EnterPausableSection
            // continue.
            __PauseSemaphore.Release();
            __State = ManageableThreadJobState.Running;
            OnResume.Invoke(this);
            
        }

        /// <summary>
        /// Stops job execution
        /// JobCompleteonStatus set to Stopped
        /// OnJobException not invoked!
        /// </summary>
        public virtual void Stop()
        {
            if (this.GetType().GetCustomAttributes(typeof(ManageableJobStopableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not stopable");

            // Stop on a finished job does nothing, while on an Idle job it throws below.
            if (__State == ManageableThreadJobState.Finished)
                return;

            if ((__State != ManageableThreadJobState.Running) && (__State != ManageableThreadJobState.Paused))
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Stop called, but state is " + __State.ToString());

            // The event is set before the resume below, so a paused worker already sees IsStopping
            // as true when it wakes.
            __StopEvent.Set();
            // Set before the thread ends, so the finally block in __ThreadProc keeps it instead of
            // writing Normal. A later JobProc exception still changes it to UnhandledException.
            __CompleteonStatus = JobCompleteonStatus.Stopped;
            // A paused job is resumed so its thread can reach an IsStopping check and exit.
            if (__State == ManageableThreadJobState.Paused) Resume();
            // Both run on the caller's thread. Stop does not wait for the thread to end, so
            // callers use WaitCompletion for that.
            OnStopQuery.Invoke(this);
            OnStop();
        }

        public bool IsStopable { get { return (this.GetType().GetCustomAttributes(typeof(ManageableJobStopableAttribute), true).Length != 0); } }

        /// <summary>
        /// Callback stub. Called when job decided to stop by demand of user via
        /// Stop() function call.
        /// It is not a good idea to call the Stop() method from this callback...
        /// </summary>
        protected virtual void OnStop()
        {
        }

        public void WaitCompletion()
        {
            // Returns at once if the job has already finished, because the event is manual reset.
            __FinishEvent.WaitOne();
        }

        public bool WaitCompletion(Int32 TimeoutMs, bool ExitContext)
        {
            // Returns true if the job finishes within TimeoutMs. ExitContext is passed unchanged
            // to WaitHandle.WaitOne.
            return __FinishEvent.WaitOne(TimeoutMs, ExitContext);
        }

        public void EnterPausableSection()
        {
            // Must be paired with LeavePausableSection. Between the two calls Pause blocks, and if
            // the job is already paused this call waits until Resume.
            __PauseSemaphore.WaitOne();
        }

        public void LeavePausableSection()
        {
            __PauseSemaphore.Release();
        }

        protected bool IsStopping
        {
            get
            {
                // A zero timeout polls the event without blocking.
                return __StopEvent.WaitOne(0, false);
            }
        }

        /// <summary>
        /// When this flag set to true, no OnUnhandledException event will be invoked and no exception thrown.
        /// The OnJobException event is derect event and is always invoking both on form (WPF) and (WinForms) threads.
        /// Exception thrown inside OnJobException are always will be passed to OnUnhandledException event.
        /// All exceptions thrown inside the job are also always invoke the OnJobException event if it is set,
        /// all withoyt regard to the state of the flag.
        /// </summary>
        public bool SuppressJobException
        {
            get
            {
                return __SuppressJobException;
            }
            set
            {
                __SuppressJobException = value;
            }
        }

        protected object SyncronizedCall(Delegate D, params object[] args)
        {
            // A null delegate means the event has no handlers left, and the call returns null.
            if (D == null)
                return null;

            // Held for the whole callback, so the targets can't be swapped while it runs.
            __SyncControlSemaphore.WaitOne();

            try
            {
                // Read once, as the control's Disposed handler may clear the field meanwhile.
                Control SyncControl = __SyncronizationControl;
                if (SyncControl != null)
                {
                    // Control.Invoke runs D on the control's thread and blocks until it returns. A
                    // disposing or disposed control can't do that, so D runs on the current thread
                    // instead.
                    if (!SyncControl.Disposing && !SyncControl.IsDisposed)
                        return SyncControl.Invoke(D, args);
                    else
                        return D.DynamicInvoke(args);
                }
                else
                {
                    if (__WPFSyncronizationDispatcher != null)
                    {
                        // The Dispatcher.Invoke overload takes the first argument apart from the
                        // rest. For (this, e), arg0 is this and newargs is { e }; for (this),
                        // newargs is empty.
                        if (args.Length > 0)
                        {
                            object[] newargs = new object[args.Length - 1];
                            object arg0 = args[0];
                            Array.Copy(args, 1, newargs, 0, args.Length - 1);
                            return __WPFSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D, arg0, newargs);
                        }
                        else
                            return __WPFSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D);
                    }
                    else
                        return D.DynamicInvoke(args);
                }
            }
            catch (Exception e)
            {
                // This path ignores SuppressJobException. DynamicInvoke wraps a handler's
                // exception in TargetInvocationException, so e can be that wrapper.
                DoOnUnhandledException(this, e);
                return null;
            }
            finally
            {
                __SyncControlSemaphore.Release();
            }
        }

        /// <summary>
        /// Writes the exception to the console, then passes it to the static subscribers. With
        /// none, it rethrows, and a call from SyncronizedCall then throws to that method's caller.
        /// </summary>
        public static void DoOnUnhandledException(ManagableThreadJob Job, Exception e)
        {
            System.Console.WriteLine(e);
            if (OnUnhandledException != null)
            {
                OnUnhandledException(Job, e);
            }
            else
            {
                throw (e);
            }
        }

        private void __ThreadProc(Object Context)
        {
            // CurrentDispatcher creates a Dispatcher for the worker thread if it has none, and the
            // handler is attached to that dispatcher.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(CurrentDispatcher_UnhandledException);
            // Set before signaling, so Start returns with the state already Running.
            __State = ManageableThreadJobState.Running;
            startedEvent.Set();
            SyncronizedCall(OnStart, this);
            try
            {
                JobProc(Context);
            }
            catch (Exception e)
            {
                // Set unconditionally, so it also replaces Stopped when a stopped job throws.
                __CompleteonStatus = JobCompleteonStatus.UnhandledException;
                SyncronizedCall(OnJobException, this, e);
                // Respects SuppressJobException: when the flag is set, the exception is dropped
                // after OnJobException has seen it.
                DoUnhandledException(e);
            }
            finally
            {
                // Only Incomplete is replaced, so Stopped and UnhandledException survive to the
                // end.
                if (__CompleteonStatus == JobCompleteonStatus.Incomplete) __CompleteonStatus = JobCompleteonStatus.Normal;
                try
                {
                    // An exception escaping here is DoOnUnhandledException's rethrow when the
                    // OnFinish callback fails and no static subscriber exists.
                    SyncronizedCall(OnFinish, this);
                    __FinishEvent.Set();
                }
                catch (Exception exp)
                {
                    // The job is finished before the exception goes on, which
                    // DoUnhandledException does only where SuppressJobException is not set.
                    __FinishEvent.Set();
                    __State = ManageableThreadJobState.Finished;
                    DoUnhandledException(exp);
                }
                // On the normal path the state becomes Finished only after FinishEvent has been
                // set.
                __State = ManageableThreadJobState.Finished;
            }
        }

        /// <summary>
        /// This fuction allows to come back from DispatcherUnhandledException handling
        /// to continue with application. All is fine since we do not work with
        /// UI directly after SyncronizedCall(OnFinish, this);
        /// </summary>
        private void CurrentDispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Unlike the static DoOnUnhandledException, this honors SuppressJobException and writes
        /// nothing to the console.
        /// </summary>
        private void DoUnhandledException(Exception E)
        {
            if (!SuppressJobException)
            {
                if (OnUnhandledException != null) OnUnhandledException(this, E); else throw (E);
            }
        }

        /// <summary>
        /// Read after WaitCompletion to get the final value. Before that it may still be
        /// Incomplete.
        /// </summary>
        public JobCompleteonStatus CompleteonStatus { get { return __CompleteonStatus; } }

        public void SetAppartmentState(ApartmentState state)
        {
            // Must be called before Start, because Thread.SetApartmentState throws once the thread
            // has started.
            __TargetThread.SetApartmentState(state);
        }
    }
}
