// Stand-in for the DTM framework's common part (uDTM.Common, uDTM.Common.JobManager): callbacks, the logger,
// asynchronous operations and the job manager that runs each job on a worker until the job completes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using uDTM.Common.DataContracts;

namespace uDTM.Common
{
    public delegate void ProgressCallback(ProgressInfo progressInfo);

    public delegate void AbortCallback(AbortMessage abortMessage);

    public delegate void ErrorCallback(string error);

    /// <summary>The DTM's logger: log output goes to a folder named after the application.</summary>
    public partial class Logger : uDPI.Log.Logger
    {
        public Logger(string applicationName, string folder, string logConfigFile)
            : base(applicationName, Path.Combine(folder, applicationName))
        {
        }
    }

    public partial class AsyncOperation : IAsyncResult
    {
        protected readonly ManualResetEvent _Done = new ManualResetEvent(false);

        public AsyncOperation(Guid id, AsyncCallback callback, object asyncState)
        {
            Id = id;
            Callback = callback;
            AsyncState = asyncState;
        }

        public Guid Id { get; private set; }
        public AsyncCallback Callback { get; set; }
        public object AsyncState { get; set; }
        public WaitHandle AsyncWaitHandle { get { return _Done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; protected set; }
        public bool IsCancelled { get; protected set; }
    }

    public partial class AsyncOperation<T> : AsyncOperation
    {
        private readonly object _Lock = new object();

        public AsyncOperation(Guid id, AsyncCallback callback, object asyncState)
            : base(id, callback, asyncState)
        {
        }

        public T Result { get; private set; }

        /// <summary>Ends the operation with its result; a second call is ignored.</summary>
        public void Complete(T result)
        {
            lock (_Lock)
            {
                if (IsCompleted)
                {
                    return;
                }
                Result = result;
                IsCompleted = true;
            }
            _Done.Set();
            if (Callback != null)
            {
                Callback(this);
            }
        }

        public void Cancel()
        {
            IsCancelled = true;
            Complete(default(T));
        }

        public T WaitForResult()
        {
            _Done.WaitOne();
            return Result;
        }
    }
}

namespace uDTM.Common.JobManager
{
    public partial interface IJobManager
    {
        object CreateJob(Type jobType, object[] arguments);
        IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState);
        object EndJobWithResult(Guid jobId);
        void CancelJob(Guid jobId);
    }

    public abstract partial class Job : IDisposable
    {
        protected AsyncOperation<object> _AsyncResult;
        private volatile bool _CancellationRequested;

        protected Job(IJobManager jobManager)
            : this(Guid.NewGuid(), jobManager)
        {
        }

        protected Job(Guid jobId, IJobManager jobManager)
        {
            JobId = jobId;
            JobManager = jobManager;
        }

        public Guid JobId { get; private set; }
        public IJobManager JobManager { get; private set; }

        internal AsyncOperation<object> Start(AsyncCallback callback, object asyncState)
        {
            _AsyncResult = new AsyncOperation<object>(JobId, callback, asyncState);
            return _AsyncResult;
        }

        internal AsyncOperation<object> Operation
        {
            get { return _AsyncResult; }
        }

        internal void Run()
        {
            try
            {
                Execute();
            }
            catch (Exception)
            {
                // A job that fails or is cancelled before it completes ends with no result.
                _AsyncResult.Complete(null);
            }
        }

        protected abstract void Execute();

        public virtual void Cancel()
        {
            _CancellationRequested = true;
        }

        protected void ThrowIfCancellationRequested()
        {
            if (_CancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
        }
    }

    /// <summary>Creates jobs from their constructor arguments and runs each on a worker; a job ends when it calls Complete.</summary>
    public partial class JobManager : IJobManager
    {
        private readonly Dictionary<Guid, Job> _Jobs = new Dictionary<Guid, Job>();

        public object CreateJob(Type jobType, object[] arguments)
        {
            Job job;
            try
            {
                job = (Job)Activator.CreateInstance(jobType, arguments);
            }
            catch (MissingMethodException)
            {
                return null;
            }
            lock (_Jobs)
            {
                if (_Jobs.ContainsKey(job.JobId))
                {
                    return null;
                }
                _Jobs[job.JobId] = job;
            }
            return job;
        }

        public IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState)
        {
            Job job = Find(jobId);
            if (job == null)
            {
                return null;
            }
            AsyncOperation<object> operation = job.Start(callback, asyncState);
            ThreadPool.QueueUserWorkItem(delegate { job.Run(); });
            return operation;
        }

        public object EndJobWithResult(Guid jobId)
        {
            Job job = Find(jobId);
            if (job == null)
            {
                return null;
            }
            object result = job.Operation.WaitForResult();
            lock (_Jobs)
            {
                _Jobs.Remove(jobId);
            }
            job.Dispose();
            return result;
        }

        public void CancelJob(Guid jobId)
        {
            Job job = Find(jobId);
            if (job != null)
            {
                job.Cancel();
            }
        }

        private Job Find(Guid jobId)
        {
            Job job;
            lock (_Jobs)
            {
                return _Jobs.TryGetValue(jobId, out job) ? job : null;
            }
        }
    }
}
