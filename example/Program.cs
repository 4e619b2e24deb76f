/*
 * Checks the arguments against one of three command forms and prints usage if none fits. It copies
 * each argument after the command into an unmanaged UTF-16 buffer and calls the matching
 * SyncBridge entry point with those buffers and a 255-space answer buffer. It then prints the
 * answer read back through MqlString, and frees every buffer in a finally block even if the call
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using PelreTo;

namespace Example
{
    // Does the terminal's part: passes the strings to SyncBridge in unmanaged UTF-16 buffers, as an expert advisor does.
    class Program
    {
        static void Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "";
            // Each command needs an exact argument count, counting the command itself: authorize
            // 2, last-sync 3, sync 4. Any other input, including no arguments at all, prints the
            // usage lines.
            if (!(command == "authorize" && args.Length == 2 || command == "last-sync" && args.Length == 3 || command == "sync" && args.Length == 4))
            {
                Console.WriteLine("Usage: Example.exe authorize LOGIN");
                Console.WriteLine("       Example.exe last-sync LOGIN SYMBOL");
                Console.WriteLine("       Example.exe sync LOGIN PROFIT SYMBOL");
                return;
            }

            // Index 0 belongs to the command and is never filled, so strings[1] is always the
            // login and the rest follow in argument order.
            var strings = new IntPtr[args.Length];
            for (int i = 1; i < args.Length; i++)
                strings[i] = Marshal.StringToHGlobalUni(args[i]);
            // The answer buffer is filled with 255 spaces so that it has a fixed size for
            // SyncBridge to write its result into.
            var answer = Marshal.StringToHGlobalUni(new string(' ', 255));
            try
            {
                if (command == "authorize")
                {
                    bool qm = false;
                    SyncBridge.AuthorizeDll(strings[1], answer, false, false, false, false, false, ref qm);
                }
                else if (command == "last-sync")
                    SyncBridge.DateOfLastSynchronizeDll(strings[1], strings[2], answer);
                else
                    SyncBridge.SynchronizeDll(strings[1], strings[2], strings[3], answer);
                Console.WriteLine(new MqlString(answer).Get());
            }
            finally
            {
                foreach (var pointer in strings)
                    Marshal.FreeHGlobal(pointer);
                Marshal.FreeHGlobal(answer);
            }
        }
    }
}
