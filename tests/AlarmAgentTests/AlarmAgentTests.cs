using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.MediaCenter.AddIn;
using Microsoft.Win32;
using Xunit;

// The add-in listens on the fixed port 2200, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlarmAgentTests
{
    /// <summary>
    /// The add-in started by the stand-in host's program, with the host's input typed by the test and
    /// its output kept for reading. Dispose types quit and waits until Launch returns.
    /// </summary>
    sealed class HostRun : IDisposable
    {
        /// <summary>
        /// Typed lines wait here until the loader's ReadLine takes them; completing the queue makes
        /// ReadLine return null, which also ends the loader's loop.
        /// </summary>
        readonly BlockingCollection<string> input = new BlockingCollection<string>();
        readonly StringWriter transcript = new StringWriter();
        readonly TextWriter output;
        /// <summary>
        /// Completes with the Launch thread once the loader has read quit or the end of the input
        /// and uninitialized the add-in.
        /// </summary>
        readonly Task<Thread> run;

        public HostRun()
        {
            // The add-in's threads and the dialog timer write while the test reads, so all output
            // goes through a synchronized wrapper of the transcript.
            output = TextWriter.Synchronized(transcript);
            run = Task.Run(() => AddInLoader.Run("MediaCenter.DVRRmtAddIns.AlarmAgent, DVRRmtAddIns", new LineReader(input), output));
        }

        public string Output
        {
            // Locking the synchronized writer keeps ToString from running in the middle of one of
            // its writes.
            get { lock (output) return transcript.ToString(); }
        }

        public int Count(string text)
        {
            // Escape makes the text match literally, so the backslashes in the page path count as
            // written; matches do not overlap.
            return Regex.Matches(Output, Regex.Escape(text)).Count;
        }

        /// <summary>Waits up to five seconds until the output holds the text the given number of times.</summary>
        public bool WaitFor(string text, int times = 1)
        {
            // Polls every 50 ms for about five seconds; the check after the loop still counts text
            // that arrived during the last sleep.
            for (int waited = 0; Count(text) < times && waited < 5000; waited += 50)
                Thread.Sleep(50);
            return Count(text) >= times;
        }

        public void Type(string line)
        {
            input.Add(line);
        }

        /// <summary>Types quit and returns whether Launch then returned.</summary>
        public bool Quit()
        {
            input.Add("quit");
            // After this any further Type throws, because the collection no longer accepts lines.
            input.CompleteAdding();
            // Result blocks until Run returns after Uninitialize; Join then gives the Launch
            // thread five more seconds to end.
            return run.Result.Join(5000);
        }

        public void Dispose()
        {
            // A test that already called Quit has completed the queue, and a second Add would
            // throw.
            if (!input.IsAddingCompleted)
                Quit();
        }

        sealed class LineReader : TextReader
        {
            readonly BlockingCollection<string> lines;

            public LineReader(BlockingCollection<string> lines)
            {
                this.lines = lines;
            }

            public override string ReadLine()
            {
                string line;
                // Waits with no limit; TryTake returns false only once adding is complete and the
                // queue is empty.
                return lines.TryTake(out line, Timeout.Infinite) ? line : null;
            }
        }
    }

    public class AlarmAgentTests
    {
        /// <summary>
        /// Show writes this at the start of every dialog, so its count is the number of dialogs
        /// raised.
        /// </summary>
        const string Dialog = "Dialog caption:";
        const string ViewingPage = @"NavigateToPage ExtensibilityURL: C:\DVR\MCE\MCEDVR.html";

        /// <summary>Each test starts with sensor 3 enabled and linked to camera 2.</summary>
        public AlarmAgentTests()
        {
            // xUnit creates an instance for each test, so this runs before every test; 1 << 3 = 8
            // sets bit 3 only.
            Settings(1 << 3);
        }

        /// <summary>Writes the enabled mask and links sensor 3 to camera 2; null leaves no settings.</summary>
        static void Settings(int? enabledMask)
        {
            // With false, a missing key is no error, so the first run on a clean machine works.
            Registry.CurrentUser.DeleteSubKey("Software\\DVR4MCE", false);
            if (enabledMask == null)
                return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\DVR4MCE"))
            {
                key.SetValue("SENSORENABLEDMASK", enabledMask.Value, RegistryValueKind.DWord);
                key.SetValue("SENSORCAMERA3", 2, RegistryValueKind.DWord);
            }
        }

        /// <summary>Connects to the add-in's listener, retrying while it starts.</summary>
        static TcpClient Connect()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The listener starts on the Launch thread after Run begins, so early attempts
                    // can be refused.
                    return new TcpClient("127.0.0.1", 2200);
                }
                catch (SocketException)
                {
                    // Gives up after 51 attempts, about five seconds of sleeps, and rethrows the
                    // last refusal.
                    if (attempt == 50)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        static void Send(TcpClient client, int command, byte sensor)
        {
            // The command goes low byte first into the first two bytes and the sensor into the
            // fourth; 200 for sensor 3 sends 200, 0, 0, 3, 0, 0, 0, 0.
            byte[] header = { (byte)command, (byte)(command >> 8), 0, sensor, 0, 0, 0, 0 };
            client.GetStream().Write(header, 0, header.Length);
        }

        /// <summary>Gives the listener time to act on what it was sent, for the cases where nothing may come out.</summary>
        static void Settle()
        {
            // A line that must not appear cannot be polled for, so these checks wait a fixed
            // second before counting.
            Thread.Sleep(1000);
        }

        [Fact]
        public void AlarmForLinkedSensorRaisesOneDialog()
        {
            using (HostRun host = new HostRun())
            using (TcpClient recorder = Connect())
            {
                Send(recorder, 200, 3);

                Assert.True(host.WaitFor(Dialog));
                // The constructor links sensor 3 to camera 2, hence the caption Camera 2.
                Assert.Contains("Dialog caption: Camera 2\nDialog text: An alarm has occurred.\nDo you want to see live video?\nDialog buttons: Yes, No; timeout: 5;", host.Output);
                // The pause and the second count show that one alarm raises only one dialog.
                Settle();
                Assert.Equal(1, host.Count(Dialog));
            }
        }

        [Fact]
        public void YesOpensViewingPageWithCameraInSlotZeroAndHoldsLaterAlarms()
        {
            using (HostRun host = new HostRun())
            {
                using (TcpClient recorder = Connect())
                {
                    Send(recorder, 200, 3);
                    Assert.True(host.WaitFor(Dialog));
                    host.Type("yes");
                    // Yes is index 2 of the host's answers, so the callback gets code 2 and the
                    // page line must follow.
                    Assert.True(host.WaitFor(ViewingPage));
                }
                // The recorder is closed first; shared slot 0 must then read 3.
                Assert.Equal(3, DVRRmtUtil.DVRRmtUtil.MCEShareGetIntValue(0, -1));

                // A further alarm, from a new connection while the page holds slot 0, is dropped
                // and stays dropped when the page sets slot 0 back.
                using (TcpClient recorder = Connect())
                {
                    Send(recorder, 200, 3);
                    Settle();
                    DVRRmtUtil.DVRRmtUtil.MCEShareSetIntValue(0, 0);
                    Settle();
                }
                Assert.Equal(1, host.Count(Dialog));
            }
        }

        [Fact]
        public void NoOpensNothingAndNextAlarmRaisesNewDialog()
        {
            using (HostRun host = new HostRun())
            using (TcpClient recorder = Connect())
            {
                Send(recorder, 200, 3);
                Assert.True(host.WaitFor(Dialog));
                host.Type("no");
                // Waiting for the close line makes sure the callback ran before the second alarm
                // is sent.
                Assert.True(host.WaitFor("Dialog closed: no"));

                Send(recorder, 200, 3);
                Assert.True(host.WaitFor(Dialog, 2));
                Assert.DoesNotContain("NavigateToPage", host.Output);
                // No page was opened, so slot 0 must read 0.
                Assert.Equal(0, DVRRmtUtil.DVRRmtUtil.MCEShareGetIntValue(0, -1));
            }
        }

        [Fact]
        public void UninitializeStopsListener()
        {
            using (HostRun host = new HostRun())
            {
                using (TcpClient recorder = Connect())
                {
                    Send(recorder, 200, 3);
                    Assert.True(host.WaitFor(Dialog));
                }
                // The dialog is left open with its timeout running; Quit is true only if Launch
                // returns within five seconds of Uninitialize.
                Assert.True(host.Quit());
            }
        }

        [Fact]
        public void NoDialogForDisabledSensorOrMissingSettings()
        {
            // 1 << 4 = 16 enables only sensor 4, so sensor 3's bit is clear.
            Settings(1 << 4);
            using (HostRun host = new HostRun())
            using (TcpClient recorder = Connect())
            {
                Send(recorder, 200, 3);
                Settle();
                // The key is deleted while the add-in runs, so the second alarm on the same
                // connection meets no settings at all.
                Settings(null);
                Send(recorder, 200, 3);
                Settle();
                Assert.Equal(0, host.Count(Dialog));
            }
        }

        [Fact]
        public void OtherCommandEndsConnectionAndNextClientIsServed()
        {
            using (HostRun host = new HostRun())
            using (TcpClient first = Connect())
            using (TcpClient second = Connect())
            {
                // Both clients connect before either sends; the dialog can only come from the
                // second, since the first sends 201 rather than 200.
                Send(first, 201, 3);
                Send(second, 200, 3);

                Assert.True(host.WaitFor(Dialog));
            }
        }

        [Fact]
        public void NoDialogWhileOneIsPendingOrRemoteViewerRuns()
        {
            using (HostRun host = new HostRun())
            using (TcpClient recorder = Connect())
            {
                Send(recorder, 200, 3);
                Assert.True(host.WaitFor(Dialog));
                // Sent while the first dialog is still open.
                Send(recorder, 200, 3);
                Settle();
                Assert.Equal(1, host.Count(Dialog));
                host.Type("no");

                // A process named DVRRmt: sleep started through a link of that name.
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(folder);
                Process.Start("ln", "-s /bin/sleep " + folder + "/DVRRmt").WaitForExit();
                // An argument of 30 keeps sleep running for 30 seconds; the finally block kills it
                // and deletes the folder with its link.
                using (Process remoteViewer = Process.Start(folder + "/DVRRmt", "30"))
                {
                    try
                    {
                        // Waits up to five seconds for the process to be seen, then goes on either
                        // way.
                        for (int waited = 0; !DVRRmtUtil.DVRRmtUtil.MCEIsRemoteRunning() && waited < 5000; waited += 50)
                            Thread.Sleep(50);
                        Send(recorder, 200, 3);
                        Settle();
                        Assert.Equal(1, host.Count(Dialog));
                    }
                    finally
                    {
                        remoteViewer.Kill();
                        Directory.Delete(folder, true);
                    }
                }
            }
        }
    }
}
