/*
 * Runs certificate enrollments in the background and reports them through an event.
 * EnrollCertificate puts a request on a shared queue. Up to MaxThreadCount thread-pool workers
 * drain that queue, pass each request to a new ProviderHandler, and turn the provider's result or
 * exception into an HPCMResultEventArgs raised through HPCMEvent. The queue and the worker count
 * are shared state guarded by threadLock, while subscriptions use their own lock. A static log4net
 * wrapper configures logging from the application config on first use.
 */
using IXVEVO.HPCM.Contract;
using IXVEVO.HPCM.Message;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IXVEVO.HPCM
{
    #region Logger

    public sealed class HPCMLog
    {
        public const string HPCMLoggerId = "HPCM";

        private static readonly log4net.ILog hpcmLogger =
            log4net.LogManager.GetLogger(HPCMLoggerId);

        private static bool logConfigured;

        private HPCMLog() { }

        public static log4net.ILog Logger
        {
            get { ConfigureLogger(); return HPCMLog.hpcmLogger; }
        }

        private static void ConfigureLogger()
        {
            // Configuration runs once, on the first read of Logger; later reads go straight to the
            // cached logger.
            if (!logConfigured)
            {
                log4net.Config.XmlConfigurator.Configure();
                logConfigured = true;
            }
        }
    }
    #endregion

    #region HPCM class
    public class HPCMService : IHPCMService
    {
        #region HPCM Members

        readonly object eventLock = new object();
        /// <summary>
        /// Guards both requestQueue and threadCounter, so the worker-count check and the queue
        /// contents always change together.
        /// </summary>
        readonly object threadLock = new object();
        Queue<CertificateEnrollData> requestQueue = new Queue<CertificateEnrollData>();

        public event EventHandler<HPCMResultEventArgs> HPCMEvent
        {
            add { lock (eventLock) { hpcmEvent += value; } }
            remove { lock (eventLock) { hpcmEvent -= value; } }
        }

        private EventHandler<HPCMResultEventArgs> hpcmEvent;


        private static IHPCMService singletonInstance;
        private static readonly object SingletonLock = new object();

        /// <summary>
        /// Singleton instance of the HPCM object
        /// </summary>
        public static IHPCMService Instance
        {
            get
            {
                // Locked on every read, so two threads asking at once still get the same instance.
                lock (SingletonLock)
                {
                    if (singletonInstance == null)
                        singletonInstance = new HPCMService();
                    return singletonInstance;
                }
            }
        }

        /// <summary>
        /// Number of pool work items currently draining the queue; it rises in
        /// QueueRequestForThread and falls only when a worker finds the queue empty.
        /// </summary>
        private int threadCounter = 0;
        public int MaxThreadCount { get { return this.maxThreadCount; } set { this.maxThreadCount = value; } }
        private int maxThreadCount = 100;

        private void QueueRequestForThread(CertificateEnrollData certificateEnrollData)
        {
            lock (threadLock)
            {
                requestQueue.Enqueue(certificateEnrollData);

                // This prevents from creating too many threads
                if (this.threadCounter < this.maxThreadCount)
                {
                    // Example with maxThreadCount 2: the first two requests each start a worker,
                    // and a third is only queued and is taken by whichever worker finishes first.
                    this.threadCounter = this.threadCounter + 1;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessRequest));
                    HPCMLog.Logger.Debug("QueueRequestForThread: request thread " + this.threadCounter + " started");
                }
                else
                {
                    HPCMLog.Logger.Debug("QueueRequestForThread: request queued");
                }
            }
        }

        /// <summary>
        /// Worker loop: takes requests one at a time and exits only when the queue is empty.
        /// </summary>
        private void ProcessRequest(object state)
        {
            CertificateEnrollData certificateData;
            while (true)
            {
                lock (threadLock)
                {
                    if (this.requestQueue.Count > 0)
                    {
                        certificateData = this.requestQueue.Dequeue();
                    }
                    else
                    {
                        // Decrementing under the same lock as the empty check means a request
                        // enqueued after this point sees the lower count and starts a new worker,
                        // so no request waits with no worker.
                        this.threadCounter = this.threadCounter - 1;
                        break;
                    }
                }
                // Runs outside the lock, so other workers and new enqueues are not blocked during
                // a slow enrollment.
                this.Execute(certificateData);
            }
        }

        private void Execute(CertificateEnrollData request)
        {
            // The result carries the caller's request id so subscribers can match it to their
            // request.
            HPCMResultEventArgs respArgs = new HPCMResultEventArgs(request.ClientRequestId);
            try
            {
                IXVEVO.HPCM.Provider.ProviderHandler providerHandler = new IXVEVO.HPCM.Provider.ProviderHandler();
                this.ParseCertResponse(respArgs, providerHandler.DoEnroll(request));
            }
            catch (Exception ex)
            {
                HPCMLog.Logger.Error(string.Format("Error while Enrolling Certificate for Request {0}. Exception : {1}",request.ClientRequestId, ex.Message));
                // Any failure, including one while building the handler or finding the provider,
                // is reported as a Failure result with the exception attached instead of leaving
                // the worker.
                respArgs.status = RequestStatus.Failure;
                respArgs.SignedCertString = string.Empty;
                respArgs.exception = ex;
            }
            // Raised on the worker's pool thread for both success and failure, so subscribers
            // receive it off the caller's thread.
            this.NotifyRequestCompleted(respArgs);
        }

        public void EnrollCertificate(CertificateEnrollData certificateEnrollData)
        {
            try
            {
                // Only queueing happens here; the caller returns at once and learns the outcome
                // through HPCMEvent.
                QueueRequestForThread(certificateEnrollData);
            }
            catch (Exception ex)
            {
                HPCMLog.Logger.Error(string.Format("Error while Queueing Enroll Certificate Request. Exception : {0}", ex.Message));
            }
        }

        public List<IPkiProviderInfo> GetProviders()
        {
            try
            {
                // A new handler rescans the plugin folder on every call; if that fails, for
                // example because the folder is missing, the catch returns an empty list instead
                // of throwing.
                IXVEVO.HPCM.Provider.ProviderHandler providerHandler = new IXVEVO.HPCM.Provider.ProviderHandler();
                return providerHandler.GetProvidersList();
            }
            catch (Exception ex)
            {
                HPCMLog.Logger.Error(string.Format("Error while getting ProviderNames. Ex: {0}", ex.Message));
                return new List<IPkiProviderInfo>();
            }
        }

        private void NotifyRequestCompleted(HPCMResultEventArgs e)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from making it null
            // between the check and the call.
            EventHandler<HPCMResultEventArgs> handler = hpcmEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Copies the provider's result into the event args; the status comes from the provider, so
        /// a Pending or Failure it reports is passed through unchanged.
        /// </summary>
        private void ParseCertResponse(HPCMResultEventArgs respArgs, CertificateEnrollResult response)
        {
            respArgs.PkiProviderName = response.PkiProviderName;
            respArgs.PkiResponseData = response.PkiResponseData;
            respArgs.status = response.Status;
            respArgs.SignedCertString = response.SignedCertString;
            HPCMLog.Logger.Info(string.Format("ParseCertResponse : PkiProviderName - {0} ; Status - {1} ; Request ID - {2}", respArgs.PkiProviderName, respArgs.status, respArgs.ClientRequestId));
        }
        #endregion
    }

    #region Event Args
    public class HPCMResultEventArgs : EventArgs
    {
        /// <summary>
        /// Set only inside this assembly; subscribers read them through Status and Exception, and
        /// exception stays null on success.
        /// </summary>
        internal RequestStatus status;
        internal Exception exception;
        public HPCMResultEventArgs(System.Guid clientRequestId)
        {
            this.ClientRequestId = clientRequestId;
        }
        public System.Guid ClientRequestId { get; private set; }

        public RequestStatus Status { get { return this.status; } }

        public String PkiProviderName { get; set; }

        public Exception Exception { get { return this.exception; } }

        public Dictionary<string, string> PkiResponseData { get; set; }

        public string Message { get; set; }

        public string SignedCertString { get; set; }

    }

    public enum RequestStatus
    {
        Success,
        Pending,
        Failure
    }
    #endregion
    #endregion
}
