/*
 * sendPositionSBD is a static method with an empty body, so calling it does nothing.
 */
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class Iridium
    {
        public static void sendPositionSBD()
        { 
        }
    }
}
