/*
 * Blocking FIFO queue: Enqueue adds under a lock and signals an AutoResetEvent, and Dequeue waits
 * on that event until an item is available. Null items are stored like any other item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DORRATEC.Threading
{
    public class ProducerConsumerQueue<T> where T : class
    {
        Queue<T> itsQueue = new Queue<T>();
        AutoResetEvent itsResetEvent = new AutoResetEvent(false);

        public void Enqueue(T theItem)
        {
            lock (itsQueue)
            {
                itsQueue.Enqueue(theItem);
                itsResetEvent.Set();
            }
        }
        public T Dequeue()
        {
            bool myValueFound = false;
            T myDequeuedItem = default(T);
            while (!myValueFound)
            {
                lock (itsQueue)
                {
                    if (itsQueue.Count > 0)
                    {
                        myDequeuedItem = itsQueue.Dequeue();
                        myValueFound = true; //we leave!
                    }
                }
                // The count is rechecked before each wait, so several items enqueued behind a
                // single signal are all dequeued.
                if (!myValueFound) itsResetEvent.WaitOne();
            }
            return myDequeuedItem;
        }
        /// <summary>
        /// A snapshot in dequeue order.
        /// </summary>
        public T[] ToArray()
        {
            T[] myArray = null;
            lock (itsQueue)
            {
                myArray = itsQueue.ToArray();
            }
            return myArray;
        }
        public void Clear()
        {
            lock (itsQueue)
            {
                itsQueue.Clear();
            }
        }
    }
}
