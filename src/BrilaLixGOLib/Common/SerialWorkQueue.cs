/*
 * Runs delegates one at a time, in the order they were queued, on a background thread created by
 * Start. Enqueue may be called from any thread, before or after Start; work queued early waits for
 * the thread.
 */
using System.Collections.Generic;
using System.Threading;

namespace BrilaLix.renviNo.Common
{
    /* Runs queued work one after another on its own thread */
    public class SerialWorkQueue
    {
        public delegate void Work();

        private readonly Queue<Work> mQueue = new Queue<Work>();

        public void Start()
        {
            // Each call starts another consumer thread, and with two of them queued work no longer
            // runs one at a time.
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Enqueue(Work work)
        {
            lock (mQueue)
            {
                mQueue.Enqueue(work);
                Monitor.Pulse(mQueue);
            }
        }

        private void Run()
        {
            while (true)
            {
                Work work;
                lock (mQueue)
                {
                    // The count is checked again after each wakeup. work() runs outside the lock,
                    // so Enqueue never waits for it. An exception from work escapes Run and is
                    // unhandled on this thread.
                    while (mQueue.Count == 0)
                        Monitor.Wait(mQueue);
                    work = mQueue.Dequeue();
                }
                work();
            }
        }
    }
}
