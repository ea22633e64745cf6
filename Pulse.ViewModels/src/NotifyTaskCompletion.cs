/*
 * Wraps a task factory so that an async load can be started on demand and its state bound to the
 * UI. Update starts a new task only when none is running and announces every state property;
 * WatchTaskAsync then waits for the task and announces the properties that fit how it ended. Task
 * faults are swallowed by the watcher and surface only through Exception, InnerException and
 * ErrorMessage. Errors thrown by PropertyChanged handlers are reported to App Center Crashes
 * instead of propagating.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Pulse.ViewModels
{
    /// <summary>Supports notifying the completion of an <see cref="Task{TResult}"/>.</summary>
    /// <typeparam name="TResult">The type of result return by the task.</typeparam>
    public sealed class NotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Invoked on every accepted Update, never at construction unless updateNow is true.
        /// </summary>
        private readonly Func<Task<TResult>> _action;

        #endregion

        #region Constructor

        /// <summary>
        /// With updateNow true the first start happens before any handler can subscribe, so only
        /// the completion notifications can reach later subscribers.
        /// </summary>
        public NotifyTaskCompletion(Func<Task<TResult>> action, bool updateNow = false)
        {
            _action = action;

            if (updateNow)
            {
                Update();
            }
        }

        #endregion

        #region Methods

        /// <summary>Updates.</summary>
        public void Update()
        {
            // The first call sees a null Task and proceeds. Calls made while a task is running are
            // dropped, not queued: two quick Updates start one fetch.
            if (Task?.IsCompleted ?? true)
            {
                Task = _action.Invoke();

                // Every property is announced, success ones included, so bound Result values fall
                // back to default while the new task runs.
                if (PropertyChanged != null)
                {
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Status)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsCompleted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsNotCompleted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsCanceled)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsFaulted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Exception)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(InnerException)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Result)));
                }

                // Not awaited, so Update returns as soon as the task has started.
                WatchTaskAsync(Task);
            }
        }

        /// <summary>
        /// Awaiting a faulted or canceled task throws; the empty catch discards that, because the
        /// outcome is read back from the Task properties below.
        /// </summary>
        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
            }

            if (PropertyChanged != null)
            {
                InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Status)));
                InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsCompleted)));
                InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsNotCompleted)));

                // Only the group of properties for the task's end state is announced.
                if (IsCanceled)
                {
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsCanceled)));
                }
                else if (IsFaulted)
                {
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsFaulted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Exception)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(InnerException)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
                }
                else
                {
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
                    InvokePropertyChanged(PropertyChanged, this, new PropertyChangedEventArgs(nameof(Result)));
                }
            }
        }

        #endregion

        #region Properties

        public Task<TResult> Task { get; private set; }

        /// <summary>
        /// Task.Result is read only after RanToCompletion, so this getter never blocks or rethrows
        /// a task error.
        /// </summary>
        public TResult Result => Status != TaskStatus.RanToCompletion ? default : Task.Result;

        /// <summary>
        /// Reports Created until the first Update.
        /// </summary>
        public TaskStatus Status => Task?.Status ?? TaskStatus.Created;

        public bool IsCompleted => Task?.IsCompleted ?? false;
        /// <summary>
        /// True before any task exists, unlike IsCompleted.
        /// </summary>
        public bool IsNotCompleted => !(Task?.IsCompleted ?? false);

        public bool IsSuccessfullyCompleted => Status == TaskStatus.RanToCompletion;

        public bool IsCanceled => Task?.IsCanceled ?? false;

        public bool IsFaulted => Task?.IsFaulted ?? false;

        public AggregateException Exception => Task?.Exception;

        /// <summary>
        /// Takes only the first inner exception of the AggregateException.
        /// </summary>
        public Exception InnerException => Exception?.InnerException;

        public string ErrorMessage => InnerException?.Message;

        #endregion

        #region Event Handler

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Private Methods

        /// <summary>
        /// The handler is a multicast delegate, so an exception in one subscriber stops later
        /// subscribers for that single notification; it is logged together with the property name.
        /// </summary>
        private static void InvokePropertyChanged(PropertyChangedEventHandler handler, object sender, PropertyChangedEventArgs e)
        {
            try
            {
                handler?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "propertyName", e.PropertyName }
                });
            }
        }

        #endregion
    }
}
