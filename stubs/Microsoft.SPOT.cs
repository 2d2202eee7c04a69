// Stand-in for the board's runtime (.NET Micro Framework, Microsoft.SPOT): only the members the
// firmware calls. Not the board's code; it lets the firmware run on a host.
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        // The debug output goes to standard output.
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public static class ResourceUtility
    {
        public static object GetObject(ResourceManager rm, Enum id)
        {
            return rm.GetObject(id.ToString());
        }
    }

    static class BoardRuntime
    {
        // On the board an exception that no one catches ends only its own thread: the runtime
        // prints it and the program goes on. Under .NET it would end the process.
        [ModuleInitializer]
        internal static void Init()
        {
            ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Debug.Print("Uncaught exception: " + e.ToString());
                return true;
            });
        }
    }
}
