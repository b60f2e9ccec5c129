/*
 * Runs a start callback on its own thread, then parks that thread on this object's monitor until
 * Stop, when the same thread runs the stop callback and exits. The stop flag, worker thread and
 * arguments are shared between callers and the worker under lock(this), and Monitor.Pulse in Stop
 * wakes the waiting worker. A Start after Stop creates a fresh thread.
 */
using System;
using System.Threading;

namespace MelbeRa
{
    /**
     * Given the right start and stop Action parameters,
     * StartStopJob will do a job in another thread for
     * as long as Start() has been called and not yet Stop().
     * 
     * startAction is called immediately in the new thread; stopAction is
     * called in that thread once Stop() has been called.
     */
    public class StartStopJob
    {
        /// <summary>
        /// Begins in the stopped state so the first Start launches a worker.
        /// </summary>
        public StartStopJob(Action<string[]> startAction, Action stopAction,
                            TimeSpan stopTimeLimit)
        {
            stop = true;
            this.startAction = startAction;
            this.stopAction = stopAction;
            this.stopTimeLimit = stopTimeLimit;
        }

        public void Start(string[] args)
        {
            lock (this)
            {
                // A Start while a worker runs is ignored, including its new args.
                if (stop)
                {
                    startArgs = args;
                    stop = false;
                    workerThread = new Thread(doThread);
                    workerThread.Start();
                }
            }
        }

        public void Stop()
        {
            Thread threadToJoin = null;
            lock (this)
            {
                if (!stop)
                {
                    threadToJoin = workerThread;
                    stop = true;
                    Monitor.Pulse(this);
                }
            }
            // Joins outside the lock: the worker needs this monitor to see the flag and run
            // stopAction, so joining while holding it would block until the timeout.
            if (threadToJoin != null)
            {
                // Waits at most 5000 ms; on timeout the thread keeps running and only a warning is
                // logged.
                if (!threadToJoin.Join(5000))
                {
                    ErrorLog.LogWarning("Task did not terminate in time limit.");
                }
            }
        }

        /// <summary>
        /// Read by the outer catch in doThread without the lock.
        /// </summary>
        private volatile bool stop;

        private Thread workerThread;
        private Action<string[]> startAction;
        private Action stopAction;
        private TimeSpan stopTimeLimit;
        private string[] startArgs;

        private void doThread()
        {
            try
            {
                DateTime before;
                DateTime after;

                before = DateTime.Now;
                try
                {
                    // Runs to completion before any stop check; a Stop during it is seen
                    // afterwards, when the loop finds the flag already set and skips waiting.
                    startAction(startArgs);
                }
                catch (ThreadInterruptedException)
                {
                    // Interrupts go to the outer handler, which ends the thread without running
                    // stopAction.
                    throw;
                }
                catch (Exception e)
                {
                    ErrorLog.LogError("Exception in StartStopJob.doThread");
                    ErrorLog.Log(e);
                }
                after = DateTime.Now;

                while (true)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(this, ref lockTaken);
                        // Checked under the lock before each Wait, so a Pulse sent before the
                        // worker began waiting is not missed.
                        if (stop)
                        {
                            before = DateTime.Now;
                            try
                            {
                                stopAction();
                            }
                            catch (ThreadInterruptedException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                ErrorLog.LogError("Exception in StartStopJob.doThread");
                                ErrorLog.Log(e);
                            }
                            after = DateTime.Now;
                            break;
                        }
                        else
                        {
                            // Wait releases the monitor while blocked and reacquires it before
                            // returning; the loop rechecks the flag after every wake-up.
                            bool pulseReceived = Monitor.Wait(this);
                        }
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(this);
                    }
                }                
            }
            catch (ThreadInterruptedException tie)
            {
                // An interrupt while stopping is expected and not logged.
                if (!stop)
                {
                    ErrorLog.Log(tie);
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
            }
        }

    }
}
