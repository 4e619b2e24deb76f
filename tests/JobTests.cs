/*
 * Integration tests that drive SyncBridge's exported entry points against the ServiceStub process.
 * One fixture starts that process on port 5080 for the whole collection. Each helper passes its
 * strings through Call the way the terminal does and returns the answer read back with MqlString.
 * Every test shares the one stub process, so the blocked-status test restarts it and must put the
 * "ok" status back afterwards. The date test expects no earlier sync for its login and symbol, so
 * its login is used nowhere else.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PelreTo;
using Xunit;

namespace Tests
{
    // Runs the stand-in server of stubs/ on the port that App.config names.
    public class ServiceStubFixture : IDisposable
    {
        /// <summary>
        /// Holds the running stub, or null before the first Start. Start calls Dispose first, so at
        /// most one stub at a time holds the port.
        /// </summary>
        private Process process;

        public ServiceStubFixture()
        {
            Start("ok");
        }

        public void Start(string status)
        {
            Dispose();
            // The port must match the one App.config names for SyncBridge. The second argument
            // becomes the status text the stub serves.
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStub.exe"), "5080 " + status);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            process = Process.Start(startInfo);
            // Blocks until the stub prints its Listening line, which it writes only after
            // listener.Start. Requests made after Start returns therefore find the stub listening.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            if (process == null)
                return;
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit creates one fixture for every class in this collection and disposes it at the end.
    /// Tests in one collection don't run in parallel, and the shared stub and its restarts rely on
    /// that.
    /// </summary>
    [CollectionDefinition("ServiceStub")]
    public class ServiceStubCollection : ICollectionFixture<ServiceStubFixture>
    {
    }

    [Collection("ServiceStub")]
    public class JobTests
    {
        private readonly ServiceStubFixture stub;

        public JobTests(ServiceStubFixture stub)
        {
            this.stub = stub;
        }

        // Passes the strings as the terminal does: UTF-16 in unmanaged buffers, the response buffer filled with spaces.
        private static string Call(Action<IntPtr[], IntPtr> call, params string[] values)
        {
            // The callback gets the argument buffers in the order of values, followed by the
            // response buffer.
            var pointers = values.Select(Marshal.StringToHGlobalUni).ToArray();
            var response = Marshal.StringToHGlobalUni(new string(' ', 255));
            try
            {
                call(pointers, response);
                return new MqlString(response).Get();
            }
            finally
            {
                foreach (var pointer in pointers)
                    Marshal.FreeHGlobal(pointer);
                Marshal.FreeHGlobal(response);
            }
        }

        private static string Authorize(string login, bool two, bool plus, bool Two, bool IS, bool four)
        {
            // qm starts true, so the assertion shows that AuthorizeDll left it false.
            bool qm = true;
            var answer = Call((s, response) => SyncBridge.AuthorizeDll(s[0], response, two, plus, Two, IS, four, ref qm), login);
            Assert.False(qm);
            return answer;
        }

        private static string Synchronize(string login, string profit, string symbol)
        {
            return Call((s, response) => SyncBridge.SynchronizeDll(s[0], s[1], s[2], response), login, profit, symbol);
        }

        private static string DateOfLastSynchronize(string login, string symbol)
        {
            return Call((s, response) => SyncBridge.DateOfLastSynchronizeDll(s[0], s[1], response), login, symbol);
        }

        [Fact]
        public void AuthorizeIsRefusedByTheLicenceCheck()
        {
            // With every flag false, the call is expected to come back with the 401 that the
            // stub's licence check always answers.
            Assert.Equal("401", Authorize("authorize-login", false, false, false, false, false));
        }

        [Fact]
        public void AuthorizeAnswersEarlyForEachFlag()
        {
            // Each flag set on its own is expected to give "1" rather than the 401 of the licence
            // check.
            Assert.Equal("1", Authorize("early-login", true, false, false, false, false));
            Assert.Equal("1", Authorize("early-login", false, true, false, false, false));
            Assert.Equal("1", Authorize("early-login", false, false, true, false, false));
            Assert.Equal("1", Authorize("early-login", false, false, false, true, false));
            Assert.Equal("1", Authorize("early-login", false, false, false, false, true));
        }

        [Fact]
        public void AuthorizeAnswers500WhileTheSystemIsBlocked()
        {
            // The stub now serves the status text "blocked". Authorization is expected to show a
            // form and to answer 500 once that form is closed.
            stub.Start("blocked");
            try
            {
                var closer = new Thread(() =>
                {
                    // Polls every 100 ms until a form exists and has a window handle, because
                    // Invoke needs the handle.
                    while (Application.OpenForms.Count == 0 || !Application.OpenForms[0].IsHandleCreated)
                        Thread.Sleep(100);
                    var messageBox = Application.OpenForms[0];
                    // Close runs through Invoke on the thread that owns the form, not on this
                    // polling thread.
                    messageBox.Invoke(new Action(messageBox.Close));
                });
                // A background thread can't keep the test process alive if no form ever appears.
                closer.IsBackground = true;
                closer.Start();
                Assert.Equal("500", Authorize("blocked-login", false, false, false, false, false));
            }
            finally
            {
                // Puts the default status back so the later tests in the collection see a working
                // system.
                stub.Start("ok");
            }
        }

        [Fact]
        public void SynchronizeAnswers1OrTheRefusalOfABadProfit()
        {
            // Positive and negative profits both get the stub's resultCode of 1. "abc" fails the
            // stub's invariant-culture parse, so its 400 becomes the answer.
            Assert.Equal("1", Synchronize("sync-login", "12.5", "EURUSD"));
            Assert.Equal("1", Synchronize("sync-login", "-7.5", "USDJPY"));
            Assert.Equal("400", Synchronize("sync-login", "abc", "EURUSD"));
        }

        [Fact]
        public void DateOfLastSynchronizeAnswersTheDateOfTheLastSync()
        {
            // No sync has been recorded yet for this login and GBPUSD, so the stub's empty
            // lastSync comes back as an empty string.
            Assert.Equal("", DateOfLastSynchronize("date-login", "GBPUSD"));
            // The stub's yyyy.MM.dd HH:mm:ss format drops the fraction of a second, and one second
            // of slack allows for that. For example, a sync at 10:00:00.700 reads back as
            // 10:00:00, which is still after a before of 09:59:59.500.
            var before = DateTime.Now.AddSeconds(-1);
            Synchronize("date-login", "-3.25", "GBPUSD");
            var date = DateOfLastSynchronize("date-login", "GBPUSD");
            Assert.InRange(DateTime.ParseExact(date, "yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture), before, DateTime.Now);
            // The stub keeps syncs per symbol, so another symbol of the same login still has none.
            Assert.Equal("", DateOfLastSynchronize("date-login", "USDCHF"));
        }
    }
}
