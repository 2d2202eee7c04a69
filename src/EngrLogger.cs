/*
 * Writes the engineering log as tab-separated rows, with one column for each ColumnNums entry. The
 * rows go to a file on the SD card and are echoed to BTConsole. init mounts the card and opens a
 * file named after the current time. It then writes the header row and comment rows that record
 * the file name, the volume sizes, and the PID and depth settings. write and formatRecord turn
 * alternating column and value arguments into a row, and qWriter stores records that are already
 * bytes. The string builders and loop counters are static and shared, so loggerLock guards each
 * row.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Premium.IO;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class EngrLogger
    {
        /// <summary>
        /// Each value is a column index used by write and formatRecord, and lastColumn is the
        /// column count, 33, not a column itself. Column 0 holds the text from getPrefix, whose
        /// three tabs fill the Date, Time and State header columns before the Comment column.
        /// </summary>
        public enum ColumnNums
        {
            comment = 0,
            pressure,
            bellowsPosition,
            batteryBusVolts,
            temp,
            salinity,
            TOpt,
            TPhase,
            RPhase,
            NO3,
            pH,
            FSig,
            BbSig,
            TSig,
            lat,
            lon,
            pressureTimestamp,
            platformLPFVel,
            platformDiffVel,
            platformLPFAcc,
            pressureAverage,
            pressureVariance,
            PID_setPoint,   
            PID_PV,
            PID_y1,
            PID_y2,
            PID_I,          
            PID_v,          
            PID_u,          
            PID_uCPS,
            batteryBusAmps,
            Amps12V,
            Amps33V,
            lastColumn
        }

        static StringBuilder columnNames = new StringBuilder();

        /// <summary>
        /// sbTemp is shared by init and printVolInfo. sbWrite and sbPrefix hold the current call's
        /// row and prefix and are reused by the next call.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(4096);
        static StringBuilder sbWrite = new StringBuilder(4096);
        static StringBuilder sbPrefix = new StringBuilder(4096);

        static Object loggerLock = new Object();

        /// <summary>
        /// Holds one encoded row for write, so a row must fit in its 4096 bytes.
        /// </summary>
        static byte[] writeArray = new byte[4096];
        
        static char token = '\t';

        static bool fileOpen = false;
        /// <summary>
        /// These counters are static and are used by both write and formatRecord, so two rows built
        /// at once would overwrite each other's positions without loggerLock.
        /// </summary>
        static int lastValueIndex = 0;
        static int columnNum = 0;
        static int valueNum = 0;

        static StringBuilder sbRecord = new StringBuilder(512);

        static PersistentStorage sdCard;
        static VolumeInfo sdVol;

        public static StringBuilder fileName = new StringBuilder(128);
        static FileStream logFile;
        static DateTime timeNow;
        static byte[] inArray = new byte[512];
        static byte[] lineEnd = Encoding.UTF8.GetBytes(Environment.NewLine); // the line end that AppendLine gives write's rows

        /// <summary>
        /// The order matters: sdVol must exist before openFile, which takes the root directory from
        /// it, and the file must be open before the header and comment rows are written.
        /// </summary>
        public static void init()
        {
            columnNames.Clear();
            columnNames.Append("Date\tTime\tState\t");
            columnNames.Append("Comment\t");
            columnNames.Append("Pressure\tBel Pos\tBatt Volt\t");
            columnNames.Append("Temp\tSalinity\t");
            columnNames.Append("Topt\tTPhase\tC1Rphase\t");
            columnNames.Append("NO3\tpH\t");
            columnNames.Append("FSig\tBbSig\tTsig\t");
            columnNames.Append("Lat\tLon\t");
            columnNames.Append("Pres Timestamp\tPlat LPF Vel\tPlat Diff Vel\tPlat LPF Acc\tPress Avg\tPress Var\t");
            columnNames.Append("PID SP\tPID PV\ty1\ty2\tI\tv\tu\tuCPS\t"); //22, 23, 24, 25, 26, 27, 28, 29
            columnNames.Append("Batt Cur\t12V Cur\t3.3V Cur\t");
 
            sdCard = new PersistentStorage("SD");
            sdCard.MountFileSystem();
            sdVol = new VolumeInfo("SD");

            openFile();

            lock (loggerLock)
            {
                // The header is ASCII, so its character count equals the number of bytes written.
                logFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString()), 0,columnNames.Length);
                logFile.Write(lineEnd, 0, lineEnd.Length);
            }
            BTConsole.SendLine(columnNames);
            Debug.Print(columnNames.ToString());
			
			sbTemp.Clear();
			sbTemp.Append("File Name = ");
			sbTemp.Append(fileName.ToString());
			
            lock (loggerLock)
            {
                // write takes loggerLock again, which is allowed because the lock is re-entrant.
                // It reads the sbPrefix builder returned by getPrefix before any other call can
                // reuse it.
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());

            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());

            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID K = ");
            sbTemp.Append(configFile.KPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.KDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Ti = ");
            sbTemp.Append(configFile.TiPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.TiDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Td = ");
            sbTemp.Append(configFile.TdPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.TdDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tf = ");
            sbTemp.Append(configFile.TfPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.TfDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tt = ");
            sbTemp.Append(configFile.TtPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.TtDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID B = ");
            sbTemp.Append(configFile.BPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.BDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uLow = ");
            sbTemp.Append(configFile.uLowPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.uLowDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uHigh = ");
            sbTemp.Append(configFile.uHighPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.uHighDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID h = ");
            sbTemp.Append(configFile.hPlatVel.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(configFile.hDepth.ToString());
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }

            sbTemp.Clear();
            sbTemp.Append("Target anchor depth = ");
            // The last descendTable entry is taken as the anchor depth. An empty table makes the
            // index -1, and this line throws.
            sbTemp.Append(MissionConfigFile.descendTable[MissionConfigFile.descendTable.Length - 1].depth.ToString());
            sbTemp.Append("  ");
            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, getPrefix(sbTemp));
            }
        }
        /// <summary>
        /// Arguments alternate column and value. For write(ColumnNums.pressure, 12.5,
        /// ColumnNums.temp, 8.0) the row is an empty comment, 12.500000 in column 1, empty columns
        /// 2 and 3, 8.000000 in column 4, then empty cells up to column 32, with a tab after each
        /// cell. Values outside column 0 must be boxed doubles or the cast throws. A trailing
        /// column with no value is ignored, and no arguments give a row of empty cells.
        /// </summary>
        public static void write(params object[] values)
        {
            lock (loggerLock)
            {
                lastValueIndex = values.Length - 1;

                sbWrite.Clear();

                for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                {
                    for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                    {
                        if (((int)values[valueNum]) == columnNum)
                        {
                            if (columnNum == 0)
                                sbWrite.Append(values[valueNum + 1].ToString());
                            else
                                sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));

                            // Only the first pair that names a column is used, and later
                            // duplicates are ignored.
                            break;
                        }
                    }
                    sbWrite.Append(token);
                }
				
				Debug.Print(sbWrite.ToString());
                // The line end is added after the debug print, so only the file and console copies
                // carry it.
                sbWrite.AppendLine();

                Array.Clear(writeArray, 0, writeArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbWrite.ToString()), writeArray, sbWrite.Length);

                // Clearing writeArray first makes the first zero byte mark the end of the row, so
                // only the row is written.
                logFile.Write(writeArray, 0, Array.IndexOf(writeArray, (byte)0));
                // The console receives the row with its line end, and sbWrite keeps it until the
                // next write clears it.
                BTConsole.SendLine(sbWrite);

            }
        }
        /// <summary>
        /// Builds the same row layout as write into sbRecord and returns it without writing it
        /// anywhere. The pressureTimestamp column always shows NA, whatever value is passed. The
        /// returned builder is reused, so the next call overwrites it.
        /// </summary>
        public static StringBuilder formatRecord(params object[] values)
        {
            lock (loggerLock)
            {
                lastValueIndex = values.Length - 1;

                sbRecord.Clear();

                for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                {
                    for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                    {
                        if (((int)values[valueNum]) == columnNum)
                        {
                            if (columnNum == 0) // comment
                                sbRecord.Append(values[valueNum + 1].ToString());
                            else if (columnNum == (int)ColumnNums.pressureTimestamp) // pressure timestamp is not printed
                                sbRecord.Append("NA");
                            else
                                sbRecord.Append(((double)values[valueNum + 1]).ToString("f6"));

                            break;
                        }
                    }
                    sbRecord.Append(token);
                }
                sbRecord.AppendLine();
                return sbRecord;

            }
        } // formatRecord
        static void printVolInfo()
        {
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());

            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());

            lock (loggerLock)
            {
                write(EngrLogger.ColumnNums.comment, sbTemp);
            }
        }      
		/// <summary>
		/// A second call does nothing, because logFile is closed only while fileOpen is set.
		/// </summary>
		public static void closeFile()
        {
            if (fileOpen)
                logFile.Close();
            fileOpen = false;
        }
        /// <summary>
        /// The name is the volume root, then year-month-day, a T, and hour-minute-second. The parts
        /// have no zero padding and there is no extension, so two opens in the same second use the
        /// same name.
        /// </summary>
        public static void openFile()
        {
            if (fileOpen)
                closeFile();

            timeNow = DateTime.Now;

            fileName.Clear();
            fileName.Append(sdVol.RootDirectory);
            fileName.Append("\\");
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());

            // Append keeps a file already under this name whole, and the new log follows it.
            logFile = new FileStream(fileName.ToString(), FileMode.Append, FileAccess.Write);

            fileOpen = true;
        }
        public static void unMount()
        {
            sdCard.UnmountFileSystem();
        }
        /// <summary>
        /// Returns the shared sbPrefix as date, tab, time to the millisecond, tab, current state
        /// name, tab, comment. The state name is looked up by Program.CPFState's numeric value.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {
            timeNow = DateTime.Now;

            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(int)Program.CPFState]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);

            return sbPrefix;
        }
        /// <summary>
        /// Uses the same layout as the other overload, but with the time and state captured in a
        /// queued record instead of the current ones.
        /// </summary>
        public static StringBuilder getPrefix(DateTime timeStamp, Program.CPFStates state, StringBuilder comment)
        {
            sbPrefix.Clear();
            sbPrefix.Append(timeStamp.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeStamp.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(int)state]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);

            return sbPrefix;
        }
        static StringBuilder qWriterSB = new StringBuilder(512);
        /// <summary>
        /// Writes a queued record up to and including its first zero byte, so the stored record
        /// keeps one trailing NUL; a record that holds no zero byte is written whole and ends its line.
        /// </summary>
        public static void qWriter(byte[] inArray)
        {
            int count = Array.IndexOf(inArray, (byte)0) + 1;
            logFile.Write(inArray, 0, count > 0 ? count : inArray.Length);
            if (count == 0)
                logFile.Write(lineEnd, 0, lineEnd.Length);

            qWriterSB.Clear();
            // The console copy converts the whole array, including any bytes after the first zero.
            qWriterSB.Append(Encoding.UTF8.GetChars(inArray));
            BTConsole.SendLine(qWriterSB);
            Debug.Print(qWriterSB.ToString());
        }

    } // class EngrLogger
}
