using System;
using System.Collections.Generic;
using System.Threading;

namespace MelbeRa
{
    /**
     * ConsumerJob hands each enqueued item, in order, to the consumer
     * action in its own thread, for as long as Start() has been called
     * and not yet HardStop().
     *
     * Items enqueued before Start() wait for it; HardStop() drops the
     * items still waiting.
     */
    public class ConsumerJob<T>
    {
        public ConsumerJob(Action<T> consumer)
        {
            // Begins stopped, so the first Start creates the worker thread.
            stop = true;
            this.consumer = consumer;
        }

        public void Start()
        {
            lock (this)
            {
                if (stop)
                {
                    stop = false;
                    workerThread = new Thread(doThread);
                    workerThread.IsBackground = true;
                    workerThread.Start();
                }
            }
        }

        public void Enqueue(T item)
        {
            lock (this)
            {
                queue.Enqueue(item);
                Monitor.Pulse(this);
            }
        }

        /// <summary>
        /// Stops without working off the queue: waiting items are dropped and a consumer call in
        /// progress is interrupted.
        /// </summary>
        public void HardStop()
        {
            Thread threadToStop = null;
            lock (this)
            {
                if (!stop)
                {
                    threadToStop = workerThread;
                    stop = true;
                    queue.Clear();
                    Monitor.Pulse(this);
                }
            }
            if (threadToStop != null)
            {
                threadToStop.Interrupt();
            }
        }

        /// <summary>
        /// Volatile because the outer catch reads it without holding the lock.
        /// </summary>
        private volatile bool stop;

        private Thread workerThread;
        private Action<T> consumer;
        private readonly Queue<T> queue = new Queue<T>();

        private void doThread()
        {
            try
            {
                while (true)
                {
                    T item;
                    lock (this)
                    {
                        while (!stop && queue.Count == 0)
                        {
                            Monitor.Wait(this);
                        }
                        if (stop)
                        {
                            break;
                        }
                        item = queue.Dequeue();
                    }

                    try
                    {
                        consumer(item);
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        ErrorLog.LogError("Exception in ConsumerJob.doThread");
                        ErrorLog.Log(e);
                    }
                }
            }
            catch (ThreadInterruptedException tie)
            {
                // An interruption after HardStop is expected and is not logged.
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
