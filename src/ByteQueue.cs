using System;
using System.IO.Ports;
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    /// <summary>
    /// Every instance shares the static buffers, so constructing a second ByteQueue resets the
    /// first one's contents.
    /// </summary>
    public class ByteQueue
    {
        private const int defaultCapacity = 512;
        private const int defaultMessageLength = 256;
        private static byte[][] buffer;
        private static byte[] returnArray;
        private static int head;
        private static int tail;
        private static int count;
        private static int capacity;
        private static int i;
        
        public ByteQueue()
        {
            buffer = new byte[defaultCapacity][];
            i = 0;
            for (; i < defaultCapacity; i++)
            {
                buffer[i] = new byte[defaultMessageLength];
            }
            
            returnArray = new byte[defaultMessageLength];
            capacity = defaultCapacity;
            head = 0;
            tail = 0;
            count = 0;
         }

        public int Count { get { return count; } }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear()
        {
            count = 0;
            tail = head;
        }

        // One caller at a time, as each producer locks its own object
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(Byte[] byteArray)
        {
            if (!(count < capacity))
            {
                throw new InvalidOperationException("Queue is full");
            }
            // Input longer than 256 bytes throws; the slot is zeroed first, so shorter input
            // leaves none of the slot's earlier bytes after it.
            Array.Clear(buffer[head], 0, buffer[head].Length);
            Array.Copy(byteArray, buffer[head], byteArray.Length);
            head = (head + 1) % capacity;
            count++;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] Dequeue()
        {
            Array.Clear(returnArray, 0, returnArray.Length);
            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            // Always copies the whole 256-byte slot: the message, then zeros.
            Array.Copy(buffer[tail], returnArray, buffer[tail].Length);
            tail = (tail + 1) % capacity;
            count--;
            // The same returnArray is returned each time and is overwritten by the next Dequeue.
            return returnArray;
        }
    }
}
