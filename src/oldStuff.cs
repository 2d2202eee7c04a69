/*
 * Declares the class oldStuff, which has no members.
 */
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class oldStuff
    {
    }
}
