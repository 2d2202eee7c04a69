/*
 * A static ring buffer of 512 StringBuilder slots that queues text messages. init creates the
 * slots, so it must run before any Enqueue call. Enqueue copies the text into the slot at head,
 * and Dequeue copies the slot at tail into one shared builder. head and tail wrap with % capacity,
 * so from 511 they move to 0.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Collections;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;


namespace miniCPF
{
    public static class SBQue
    {
        private const int defaultCapacity = 512;
        private const int defaultMessageLength = 256;
        private static StringBuilder[] que = new StringBuilder[defaultCapacity];
        private static StringBuilder sbTemp = new StringBuilder(defaultMessageLength);
        private static int i = 0; 
        private static int head = 0;
        private static int tail = 0;
        private static int count = 0;
        private static int capacity = defaultCapacity;

        public static void init()
        {
            i = 0;
            for (; i < defaultCapacity; i++)
                que[i] = new StringBuilder(defaultMessageLength);
        }

        //Add new message if queue not full
        public static void Enqueue(StringBuilder sbIn)
        {
            if (!(count < capacity))
            {
                throw new InvalidOperationException("Queue is full");
            }
            que[head].Clear();
            que[head].Append(sbIn);
            head = (head + 1) % capacity;
            count++;
        }

        //returns next message to be sent
        public static StringBuilder Dequeue()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            sbTemp.Clear();
            sbTemp.Append(que[tail]);
            tail = (tail + 1) % capacity;
            count--;
            // The same sbTemp is returned every time, so the next Dequeue replaces its contents.
            return sbTemp;
        }

        //find number of records in queue
        public static int Count { get { return count; } }

        //reset queue
        public static void Clear()
        {
            // Resets only count and tail; the slots keep their text until later Enqueue calls
            // overwrite it.
            count = 0;
            tail = head;
        }

        
    }
}
