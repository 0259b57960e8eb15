/*
 * Exercises RFDriver display commands, file programming and MultiMediaTimer. The display and
 * programming tests run through a Line, which joins the driver to a Master. They check the text
 * the Master prints and the messages the driver raises through TestEvent. The timer test needs no
 * line.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PeTitan.Hardware.Drivers;
using Xunit;

namespace RadiosTeszt.Tests
{
    public class DisplayAndProgrammingTests
    {
        [Fact]
        public void DisplayCommandsReachTheRemoteWithDisplay()
        {
            // The expected printout starts with 70, so the command goes to device 70 and not to 5;
            // the next test shows that with 5 alone nothing is sent.
            using (Line line = new Line(5, 70))
            {
                line.Driver.LcdLine(20, 0, 100, 0, RFLcdColor.Black, true);
                Assert.True(line.Prints("70 line 20,0-100,0 black refresh"));
                line.Driver.LcdTextBar(1, 2, 90, RFLcdFont.Font3_8x8, RFLcdAlign.Center, "Hello");
                // Font3_8x8 is printed by the Master as font 2.
                Assert.True(line.Prints("70 textbar 1,2-90 font 2 center \"Hello\""));
            }
        }

        [Fact]
        public void DisplayCommandWithoutRemoteWithDisplayIsLoggedNotSent()
        {
            using (Line line = new Line(5))
            {
                line.Driver.LcdClear();
                Assert.True(line.Logs("No remote controller with display on line"));
                // Prints can only prove that text appeared, so the sleep gives a wrongly sent
                // clear time to show up before asserting that it is absent.
                Thread.Sleep(300);
                Assert.DoesNotContain(line.Printed, l => l.Contains("clear"));
            }
        }

        [Fact]
        public void TimerTicksBetweenStartAndStop()
        {
            MultiMediaTimer timer = new MultiMediaTimer { Period = 10 };
            int ticks = 0;
            timer.Tick += (s, e) => Interlocked.Increment(ref ticks);
            timer.Start();
            Assert.True(Line.Wait(() => ticks >= 5, 2000));
            timer.Stop();
            // Once stopped, the count must not move during the 100 ms sleep.
            int stopped = ticks;
            Thread.Sleep(100);
            Assert.Equal(stopped, ticks);
            timer.Start();
            Assert.True(Line.Wait(() => ticks >= stopped + 5, 2000));
            timer.Stop();
            // Stopping an already stopped timer must not throw.
            timer.Stop();

            bool restarted = false;
            ConcurrentDictionary<int, bool> tickThreads = new ConcurrentDictionary<int, bool>();
            // On its first tick this handler stops and restarts the timer from inside Tick, then
            // records the thread of every later tick; Assert.Single requires them all on one
            // thread after the restart.
            timer.Tick += (s, e) =>
            {
                if (restarted)
                    tickThreads[Thread.CurrentThread.ManagedThreadId] = true;
                else
                {
                    restarted = true;
                    timer.Stop();
                    timer.Start();
                }
            };
            timer.Start();
            // The first handler is still attached and keeps counting, so ticks grows on every
            // tick.
            Assert.True(Line.Wait(() => ticks >= stopped + 15, 2000));
            timer.Stop();
            Assert.Single(tickThreads);
        }

        [Fact]
        public void ProgrammedFileArrivesWhole()
        {
            using (Line line = new Line(5))
            {
                byte[] file = new byte[300];
                // The fixed seed gives the same 300 bytes on every run.
                new Random(1).NextBytes(file);
                line.Driver.Programming(RFDeviceType.RemoteController, 5, file);
                // Sum over bytes adds their int values, so the checksum is the plain byte sum,
                // e.g. {1, 2, 255} gives 258.
                Assert.True(line.Prints("5 programmed: 300 bytes, checksum " + file.Sum(b => b) + ", length and checksum match"));
                Assert.True(line.Logs("Programming 5: length and checksum match"));
                // A count of 0 waiting packets for 5 shows the whole transfer has left the
                // driver's queue.
                Assert.True(Line.Wait(() => line.Driver.GetWaitingPackets(5) == 0));

                // An empty file is refused with a log message rather than sent.
                line.Driver.Programming(RFDeviceType.RemoteController, 5, new byte[0]);
                Assert.True(line.Logs("Programming 5: the file is empty"));
            }
        }
    }
}
