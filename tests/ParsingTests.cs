/*
 * Unit tests of parsing that need no server. One round-trips text with Latin, Cyrillic and digit
 * characters through MqlString over a 256-byte unmanaged block. The other checks what GetResponse
 * and GetDate return for a JSON body and for two error messages.
 */
using System.Runtime.InteropServices;
using PelreTo;
using Xunit;

namespace Tests
{
    public class ParsingTests
    {
        [Fact]
        public void MqlStringRoundTripsLatinCyrillicAndDigits()
        {
            var pointer = Marshal.AllocHGlobal(256);
            try
            {
                var mqlString = new MqlString(pointer);
                mqlString.Set("Trader Трейдер 2024");
                Assert.Equal("Trader Трейдер 2024", mqlString.Get());
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        [Fact]
        public void GetResponseAndGetDateReadTheValueOrTheErrorCode()
        {
            Assert.Equal("1", SyncBridge.GetResponse("{\"resultCode\":\"1\"}"));
            Assert.Equal("2026.12.14 10:00:00", SyncBridge.GetDate("{\"lastSync\":\"2026.12.14 10:00:00\"}"));
            // An error message is expected to yield the status code written in its parentheses. A
            // message with no code gives "Unknown error".
            Assert.Equal("404", SyncBridge.GetResponse("The remote server returned an error: (404) Not Found."));
            Assert.Equal("404", SyncBridge.GetDate("The remote server returned an error: (404) Not Found."));
            Assert.Equal("Unknown error", SyncBridge.GetResponse("Unable to connect to the remote server"));
            Assert.Equal("Unknown error", SyncBridge.GetDate("Unable to connect to the remote server"));
        }
    }
}
