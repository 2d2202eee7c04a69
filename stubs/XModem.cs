// Stand-in for the XModem library the firmware was built with: a small XModem-1K sender and
// receiver over a SerialPort, written from the firmware's calls and the protocol. It reads the
// port itself and keeps its own time-outs, whatever the port's ReadTimeout.
using System;
using System.IO;

namespace System.IO.Ports
{
    public class XModem
    {
        public enum Variants
        {
            XModem1K
        }

        public enum TerminationReasonEnum
        {
            EndOfFile,
            Cancelled,
            TooManyErrors
        }

        const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18, CRC = (byte)'C';
        const int blockSize = 1024;
        const int timeoutMilliseconds = 5000;

        SerialPort port;
        byte paddingByte;
        int retries;

        public TerminationReasonEnum TerminationReason;

        // retries: how often a block, the end of file or the wait for the receiver is tried
        // before the transfer is given up.
        public XModem(SerialPort port, Variants variant, int paddingByte, int retries)
        {
            this.port = port;
            this.paddingByte = (byte)paddingByte;
            this.retries = retries;
        }

        // Returns the count of data bytes the receiver acknowledged.
        public int Send(byte[] data)
        {
            int acknowledged = 0;
            int oldTimeout = port.ReadTimeout;
            port.ReadTimeout = timeoutMilliseconds;
            try
            {
                // The receiver asks for CRC-16 with 'C' or for the 8-bit sum with NAK.
                int start = -1;
                for (int i = 0; i < retries && start != CRC && start != NAK; i++)
                {
                    start = ReadReply();
                    if (start == CAN)
                        return Finish(TerminationReasonEnum.Cancelled, acknowledged);
                }
                if (start != CRC && start != NAK)
                    return Finish(TerminationReasonEnum.TooManyErrors, acknowledged);
                bool useCrc = start == CRC;
                port.DiscardInBuffer();

                byte blockNumber = 1;
                for (int offset = 0; offset < data.Length; offset += blockSize)
                {
                    byte[] block = MakeBlock(data, offset, blockNumber, useCrc);
                    int reply = -1;
                    for (int i = 0; i < retries && reply != ACK; i++)
                    {
                        port.Write(block, 0, block.Length);
                        reply = ReadReply();
                        if (reply == CAN)
                            return Finish(TerminationReasonEnum.Cancelled, acknowledged);
                    }
                    if (reply != ACK)
                        return Finish(TerminationReasonEnum.TooManyErrors, acknowledged);
                    acknowledged += Math.Min(blockSize, data.Length - offset);
                    blockNumber++;
                }

                for (int i = 0; i < retries; i++)
                {
                    port.Write(new byte[] { EOT }, 0, 1);
                    if (ReadReply() == ACK)
                        return Finish(TerminationReasonEnum.EndOfFile, acknowledged);
                }
                return Finish(TerminationReasonEnum.TooManyErrors, acknowledged);
            }
            finally
            {
                port.ReadTimeout = oldTimeout;
            }
        }

        // Receives with CRC-16 and writes the data, padding included, to output.
        public TerminationReasonEnum Receive(Stream output)
        {
            int oldTimeout = port.ReadTimeout;
            port.ReadTimeout = timeoutMilliseconds;
            try
            {
                byte expected = 1;
                byte reply = CRC;
                for (int errors = 0; errors < retries; )
                {
                    port.Write(new byte[] { reply }, 0, 1);
                    int head = ReadByte();
                    if (head == EOT)
                    {
                        port.Write(new byte[] { ACK }, 0, 1);
                        return TerminationReason = TerminationReasonEnum.EndOfFile;
                    }
                    if (head == CAN)
                        return TerminationReason = TerminationReasonEnum.Cancelled;
                    if (head == SOH || head == STX)
                    {
                        byte[] block = new byte[(head == STX ? blockSize : 128) + 4];
                        int count = 0;
                        int b;
                        while (count < block.Length && (b = ReadByte()) >= 0)
                            block[count++] = (byte)b;
                        int size = block.Length - 4;
                        if (count == block.Length && block[0] == (byte)~block[1]
                            && Crc16(block, 2, size) == (block[size + 2] << 8 | block[size + 3]))
                        {
                            if (block[0] == expected)
                            {
                                output.Write(block, 2, size);
                                expected++;
                            }
                            // A repeated block was written already and is only acknowledged.
                            if (block[0] == (byte)(expected - 1))
                            {
                                reply = ACK;
                                errors = 0;
                                continue;
                            }
                        }
                    }
                    errors++;
                    reply = expected == 1 ? CRC : NAK;
                    port.DiscardInBuffer();
                }
                Cancel();
                return TerminationReason = TerminationReasonEnum.TooManyErrors;
            }
            finally
            {
                port.ReadTimeout = oldTimeout;
            }
        }

        public byte[] TrimPaddingBytesFromEnd(byte[] data, int paddingByte)
        {
            int length = data.Length;
            while (length > 0 && data[length - 1] == (byte)paddingByte)
                length--;
            byte[] trimmed = new byte[length];
            Array.Copy(data, trimmed, length);
            return trimmed;
        }

        byte[] MakeBlock(byte[] data, int offset, byte blockNumber, bool useCrc)
        {
            byte[] block = new byte[3 + blockSize + (useCrc ? 2 : 1)];
            block[0] = STX;
            block[1] = blockNumber;
            block[2] = (byte)~blockNumber;
            int count = Math.Min(blockSize, data.Length - offset);
            Array.Copy(data, offset, block, 3, count);
            for (int i = 3 + count; i < 3 + blockSize; i++)
                block[i] = paddingByte;
            if (useCrc)
            {
                int crc = Crc16(block, 3, blockSize);
                block[3 + blockSize] = (byte)(crc >> 8);
                block[4 + blockSize] = (byte)crc;
            }
            else
            {
                byte sum = 0;
                for (int i = 3; i < 3 + blockSize; i++)
                    sum += block[i];
                block[3 + blockSize] = sum;
            }
            return block;
        }

        // CRC-16 with polynomial 0x1021 and a start value of 0.
        static int Crc16(byte[] bytes, int offset, int count)
        {
            int crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1;
            }
            return crc & 0xFFFF;
        }

        // Waits for ACK, NAK, CAN or 'C' (a receiver that asks again, taken as NAK) and passes
        // over any other byte; -1 on a time-out.
        int ReadReply()
        {
            int reply;
            do
            {
                reply = ReadByte();
            }
            while (reply >= 0 && reply != ACK && reply != NAK && reply != CAN && reply != CRC);
            return reply;
        }

        int ReadByte()
        {
            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        int Finish(TerminationReasonEnum reason, int acknowledged)
        {
            TerminationReason = reason;
            if (reason == TerminationReasonEnum.TooManyErrors)
                Cancel();
            return acknowledged;
        }

        void Cancel()
        {
            port.Write(new byte[] { CAN, CAN }, 0, 2);
        }
    }
}
