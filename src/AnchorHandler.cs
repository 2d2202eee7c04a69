/*
 * Bottom-detection query whose only answer is false.
 */
using Microsoft.SPOT;

namespace miniCPF
{
    class AnchorHandler
    {
        public static bool bottomDetect()
        {
            return false;
        }



    }
}
