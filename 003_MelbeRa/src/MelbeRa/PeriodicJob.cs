/*
 * Runs an action repeatedly on one background thread, with a fixed period from one start to the
 * next, until stopped. Start creates the thread only when the job is flagged stopped. Stop sets
 * the flag and interrupts the thread, which wakes a pending sleep so the loop can end. LoopForever
 * either runs the action once, when the period is zero, or loops, sleeping through SleepUntil
 * before or after each run as the wait flag chooses and logging action failures without stopping.
 */
using System;
using System.Threading;

namespace MelbeRa
{
    /// <summary>
    /// In house implementation of a periodic background helper job scheduler.
    /// </summary>
    /// <remarks>
    /// This class has no builtin mechanisms to avert consecutive starts, but
    /// does not cause crashes for multiple starts or multiple stops.
    /// </remarks>
    public class PeriodicJob
    {
        /// <summary>
        /// The job stopped flag
        /// </summary>
        private volatile Boolean m_bStopped;

        /// <summary>
        /// The job
        /// </summary>
        private Action m_Action;

        /// <summary>
        /// The periodicJob background thread
        /// </summary>
        private Thread m_Thr;

        /// <summary>
        /// The time to sleep after starting and between periods
        /// </summary>
        private TimeSpan m_TimePeriod;

        /// <summary>
        /// The wait before action flag
        /// </summary>
        /// <remarks>
        /// Sometimes a scheduler should pause before executing the action
        /// to avert conflicts with events that would not show up with a schedule,
        /// but as an immediate subroutine effect.  For example - the scheduler runs, sleeps,
        /// you call a user table function and do something, then the scheduler passes the inital
        /// wait.  Someone needs to block for a moment for the user table to be valid.
        /// </remarks>
        private Boolean m_WaitBeforeAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicJob" /> class.
        /// </summary>
        /// <param name="action">The wrapping subroutine</param>
        /// <param name="period">The time of sleeping in between subroutine scheduling</param>
        /// <param name="waitBeforeAction">block time before executing the subroutine</param>
        public PeriodicJob(Action action, TimeSpan period, Boolean waitBeforeAction = true)
        {
            // A new job starts out stopped, so the first Start always launches a thread.
            m_bStopped = true;
            m_TimePeriod = period;
            m_Action = action;

            m_WaitBeforeAction = waitBeforeAction;
        }

        /// <summary>
        /// Initialize and start the timed loop
        /// </summary>
        public void Start()
        {
            if (m_bStopped)
            {
                // The flag is cleared before the thread starts so that the while test in
                // LoopForever sees the job as running.
                m_bStopped = false;

                m_Thr = new Thread(LoopForever);
                // A background thread does not keep the process alive at exit.
                m_Thr.IsBackground = true;
                m_Thr.Start();
            }
        }//end StartThreadProcess method

        /// <summary>
        /// Cease executing the timed loop
        /// </summary>
        public void Stop()
        {
            //Scheduler has loops and is alive.
            if (!m_bStopped)
            {
                m_bStopped = true;
                // Interrupt wakes the thread if it is sleeping or blocked. If the action is busy
                // and not blocked, the interrupt arrives at its next blocking call; otherwise the
                // loop ends at its next flag check.
                m_Thr.Interrupt();
            }
        }//end StopThreadProcess method

        /// <summary>
        /// Handles the necessary timing work between subroutine executions
        /// </summary>
        /// <param name="dtmStart">The last time the thread executed the subroutine</param>
        private void SleepUntil(DateTime dtmStart)
        {
            //Must be a synchronous call

            //Determine the end of the sleep
            DateTime dtmEnd = dtmStart.Add(m_TimePeriod);

            //Determine the course of action between then and now
            TimeSpan timeFromNow = dtmEnd - DateTime.UtcNow;

            //Minimizing waste
            if (timeFromNow.Ticks > 0)
                Thread.Sleep(timeFromNow);

            //Yield to new periodic function
        }//end SleepUntil method

        /// <summary>
        /// Controls the execution of th subroutine in order of:
        /// 1) Sleeps
        /// 2) Sleeps until until UTC time for the next eve
        /// 3) Executes the Subroutine
        /// 4) Executes until a stop
        /// </summary>
        private void LoopForever()
        {
            // UtcNow is used throughout, so daylight-saving changes do not shift the schedule.
            // With waitBeforeAction true the first run comes one period after the loop starts;
            // with false it runs at once.
            try
            {
                //All we get to do is run one time
                if (m_TimePeriod.Ticks == 0)
                {
                    // With a zero period the action runs once and the thread ends. m_bStopped
                    // stays false, so Start does nothing more until Stop is called.
                    m_Action();
                }//end if we're only doing this once
                else
                {
                    //Typical working run
                    DateTime dtmStart = DateTime.UtcNow;

                    //Loops until the action lock is thrown
                    while (!m_bStopped)
                    {
                        //Only wait if the flag permits
                        if (m_WaitBeforeAction)
                            this.SleepUntil(dtmStart);

                        try
                        {
                            // The start time is taken just before the action, so the period runs
                            // from start to start. Example: with a 10 s period, a 3 s action is
                            // followed by a sleep of about 7 s; a 12 s action leaves a negative
                            // remainder, so there is no sleep and the next run begins at once.
                            dtmStart = DateTime.UtcNow;
                            m_Action();
                        } //end try worker code to allow for interrupt code loop restart
                        catch (ThreadInterruptedException)
                        {
                            // An interrupt is rethrown rather than logged so that it reaches the
                            // outer handler and ends the loop.
                            throw;
                        }
                        catch (Exception pActionEx)
                        {
                            // Any other failure in the action is logged, and the loop continues
                            // with the next period.
                            ErrorLog.LogError("Error attempting to excete subroutine intended for a periodic thread.");
                            ErrorLog.Log(pActionEx);
                        }

                        //Only wait if the flag permits
                        if (!m_WaitBeforeAction)
                            this.SleepUntil(dtmStart);
                    }//end while loop
                }//end if we're waiting >1 tick
            }//End try thread worker tasking wrapper
            catch (ThreadInterruptedException pEx)
            {
                // An interrupt after Stop is the expected way out and is not logged. One that
                // arrives while the job is still running is logged, and the thread ends either
                // way.
                if (!m_bStopped)
                    ErrorLog.Log(pEx);
            }//end catch for Sleep interrupted exception
            catch (Exception pEx2)
            {
                // Other failures, such as an exception from the one-shot action, are passed to
                // ErrorLog.Log and end the thread, leaving m_bStopped false.
                ErrorLog.Log(pEx2);
            }//end catch non-interrupt execeptions
        }// end Loop method
    }
}
