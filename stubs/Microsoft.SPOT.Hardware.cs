// Stand-in for the board's hardware API (Microsoft.SPOT.Hardware): only the members the firmware
// calls. The SPI devices behind it are in SpiDevices.cs.
using System;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        // The host keeps its own clock, which stands for the board's.
        public static void SetLocalTime(DateTime time)
        {
        }

        // Time since the machine started.
        public static TimeSpan GetMachineTime()
        {
            return TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
    }

    public enum Pin
    {
        GPIO_Pin1 = 1,
        GPIO_Pin6 = 6,
        GPIO_Pin15 = 15,
        GPIO_Pin18 = 18,
        GPIO_Pin46 = 46,
        GPIO_Pin70 = 70
    }

    public static class SerialPorts
    {
        public const string COM2 = "COM2";
        public const string COM4 = "COM4";
    }

    public class OutputPort : IDisposable
    {
        bool level;

        public OutputPort(Pin portId, bool initialState)
        {
            level = initialState;
        }

        public void Write(bool state)
        {
            level = state;
        }

        public void Dispose()
        {
        }
    }

    public class SPI
    {
        public enum SPI_module
        {
            SPI1,
            SPI2
        }

        public class Configuration
        {
            public Configuration(Pin ChipSelect_Port, bool ChipSelect_ActiveState, uint ChipSelect_SetupTime, uint ChipSelect_HoldTime, bool Clock_IdleState, bool Clock_Edge, uint Clock_RateKHz, SPI_module SPI_mod)
            {
            }
        }

        public SPI(Configuration config)
        {
        }

        // SPI1 carries the MTS bellows position sensor.
        public void WriteRead(byte[] writeBuffer, byte[] readBuffer)
        {
            MTSSensor.WriteRead(writeBuffer, readBuffer);
        }

        // SPI2 carries the CN0254 ADC.
        public void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            CN0254Adc.WriteRead(writeBuffer, readBuffer);
        }
    }
}
