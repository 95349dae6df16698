/*
 * Wraps a named system mutex that any user may wait on and release, so separate processes can take
 * turns under one name. The constructor opens the mutex with that access rule and, unless told not
 * to, calls Start to block until it is owned. Start, Start(TimeSpan) and Finish each hold lockObj
 * while they run. The locked flag records ownership, and Dispose reads it so it releases only a
 * mutex this object still holds. Failures while waiting or releasing are logged as warnings rather
 * than thrown.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public class MutexManager : IDisposable
    {
        /// <summary>
        /// The constructor replaces this on each retry; the instance left here is the one waited on
        /// and released.
        /// </summary>
        private Mutex mutex;

        private readonly string mutexName;

        private readonly ILog logger;

        /// <summary>
        /// True from a successful acquire until the next Finish; Dispose reads it to decide whether
        /// to release.
        /// </summary>
        private bool locked;

        /// <summary>
        /// Serializes Start, Finish and Dispose within this process; the mutex itself serializes
        /// across processes.
        /// </summary>
        private readonly object lockObj = new object();

        public MutexManager(string mutexName, bool startMutex = true)
        {
            this.logger = LogManager.GetLogger(GetType().Name);
            this.mutexName = mutexName;

            var security = new MutexSecurity();

            // Setting the rights to all users
            var id = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The Everyone SID gets Modify and Synchronize, which is enough to wait on and release
            // the mutex from processes running under other accounts.
            var access =
                           MutexRights.Modify
                         | MutexRights.Synchronize;
            var rule = new MutexAccessRule(id, access, AccessControlType.Allow);
            security.AddAccessRule(rule);

            bool mutexIsNew;
            bool isFirst = true;
            // Repeats creation while the call reports that it created the mutex, sleeping 100 ms
            // before each retry; the loop ends on the first call that opens a mutex of this name
            // that already exists.
            do
            {
                if (!isFirst)
                {
                    Thread.Sleep(100);
                    logger.Debug("mutex object not created. retry...");
                }

                mutex = new Mutex(false, mutexName, out mutexIsNew, security);

                isFirst = false;
            } while (mutexIsNew);

            if (startMutex)
            {
                Start();
            }
        }

        public void Start()
        {
            lock (lockObj)
            {
                try
                {
                    logger.Debug("Start mutex.WaitOne - " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                    // An infinite wait returns only once the mutex is owned or by throwing.
                    // Ownership belongs to the calling thread, and that thread must also be the
                    // one that later calls Finish.
                    while (!mutex.WaitOne(Timeout.Infinite, false))
                    {
                        // Dispose sets disposing before it takes lockObj; the exception thrown
                        // here is caught and logged below.
                        if (disposing)
                        {
                            throw new ObjectDisposedException(GetType().ToString(), "object is disposing...");
                        }

                        logger.Debug("mutex.WaitOne returned false. Retry.");
                        Thread.Sleep(100);
                    }
                    locked = true;
                    logger.Debug("Finish mutex.WaitOne -  " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                }
                catch (AbandonedMutexException ex)
                {
                    // An abandoned mutex is still handed to this thread, so it counts as acquired.
                    locked = true;
                    logger.Warn("mutex.WaitOne acquired an abandoned mutex.", ex);
                }
                catch (Exception ex)
                {
                    logger.Warn("mutex.WaitOne failed.", ex);
                }
            }
        }

        //ロックまでに時間かかりすぎる場合は失敗とするオーバーロード
        public bool Start(TimeSpan timeout)
        {
            lock (lockObj)
            {
                try
                {
                    logger.Debug("Start mutex.WaitOne(with timeout) -  " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                    // Returns false when the timeout passes without ownership; a zero TimeSpan
                    // only tests and returns at once.
                    locked = mutex.WaitOne(timeout, false);
                    logger.Debug("Finish mutex.WaitOne(with timeout) -  " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                    return locked;
                }
                catch (AbandonedMutexException ex)
                {
                    locked = true;
                    logger.Warn("mutex.WaitOne(with timeout) acquired an abandoned mutex.", ex);
                    return locked;
                }
                catch (Exception ex)
                {
                    logger.Warn("mutex.WaitOne(with timeout) failed.", ex);
                }
            }

            // Reached only when WaitOne threw something other than AbandonedMutexException.
            return false;
        }

        public void Finish()
        {
            lock (lockObj)
            {
                try
                {
                    logger.Debug("Start mutex.ReleaseMutex -  " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                    // ReleaseMutex throws when the calling thread does not own the mutex; the
                    // failure is logged and locked is cleared in any case.
                    mutex.ReleaseMutex();
                    logger.Debug("Finish mutex.ReleaseMutex -  " + mutexName + "/process:" + Process.GetCurrentProcess().Id);
                }
                catch (Exception ex)
                {
                    logger.Warn("mutex.ReleaseMutex failed.", ex);
                }
                finally
                {
                    locked = false;
                }
            }
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// volatile so the Start loop sees a value set by Dispose on another thread without taking
        /// lockObj.
        /// </summary>
        private volatile bool disposing = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Set before waiting for lockObj, so a Start call still looping inside the
                    // lock can observe it.
                    this.disposing = true;
                    lock (lockObj)
                    {
                        if (locked)
                        {
                            // Finish takes lockObj again, which is allowed because Monitor locks
                            // are reentrant on the same thread.
                            Finish();
                        }
                    }
                }

                disposedValue = true;
            }
        }

        // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(true);
        }
        #endregion
    }
}
