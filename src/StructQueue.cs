using System;
using System.IO.Ports;
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    //Data queue to pass data from the event handling threads
    // to the main thread
    public class StructQueue
    {
        /// <summary>
        /// Tells the main thread which handler should decode the record's bytes.
        /// </summary>
        public enum QRecordType
        {
            Optode,
            SBE41,
            CN0254,
            Console,
            WriteLog,
            DGH,
            MTS
        }

        public struct qStruct
        {
            public QRecordType qRecordType;
            public DateTime timeStamp;
            public Program.CPFStates state;
            public byte[] byteArray;
        }

        private const int qDepth = 64; //size of the queue
        public const int qRecordWidth = 512;
        private static qStruct[] queue;
        private static qStruct returnStruct;
        private static int head;
        private static int tail;
        private static int count;

        /// <summary>
        /// Fields are static, so a new instance empties the queue every other instance sees. Each
        /// slot gets its own 512-byte array so Enqueue can copy into it without allocating.
        /// </summary>
        public StructQueue()
        {
            queue = new qStruct[qDepth];
            head = 0;
            tail = 0;
            count = 0;
            for (int i = 0; i < qDepth; i++)
                queue[i].byteArray = new byte[qRecordWidth]; 
        }

        //find number of records in queue
        public int Count { get { return count; } }


        //reset queue
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear()
        {
            count = 0;
            tail = head;
        }

        //add record to queue if queue not full; one caller at a time, as each producer locks its own object
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(qStruct inStruct)
        {
            if (!(count < qDepth))
            {
                throw new InvalidOperationException("Queue is full");
            }
            queue[head].qRecordType = inStruct.qRecordType;
            queue[head].timeStamp = inStruct.timeStamp;
            queue[head].state = inStruct.state;
            // Copies into the slot's own array, so the caller can reuse its byteArray at once;
            // input over 512 bytes throws, and shorter input leaves older bytes behind.
            Array.Copy(inStruct.byteArray, queue[head].byteArray, inStruct.byteArray.Length);
            head = (head + 1) % qDepth;
            count++;
        }

        //returns next record to be processed
        [MethodImpl(MethodImplOptions.Synchronized)]
        public qStruct Dequeue()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            // The struct is copied, but byteArray still points at the slot's array, which a later
            // Enqueue into that slot overwrites.
            returnStruct = queue[tail];
            tail = (tail + 1) % qDepth;
            count--;
            return returnStruct;
        }
    }
}
