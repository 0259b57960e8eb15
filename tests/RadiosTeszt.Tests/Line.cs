/*
 * Each Line makes a temp directory and has socat link two raw pty ends, a and b, inside it. It
 * starts a Master on a and an RFDriver on b, and collects the Master's printed lines and the
 * driver's TestEvent messages into lock-guarded lists. The constructor waits until the driver sees
 * the master and every device. Dispose tears down in the reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PeTitan.Hardware.Drivers;
using RFMaster;

namespace RadiosTeszt.Tests
{
    /// <summary>A serial line pair made by socat: the stand-in master on one end, RFDriver on the other.</summary>
    public sealed class Line : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("rf").FullName;
        readonly Process socat;
        readonly List<string> printed = new List<string>(), log = new List<string>();
        public readonly Master Master;
        public readonly RFDriver Driver;

        public Line(params byte[] devices)
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/a pty,raw,echo=0,link={dir}/b");
            // The Master and the driver open these link paths, so wait until socat has created
            // both.
            Wait(() => File.Exists(dir + "/a") && File.Exists(dir + "/b"));
            // Printed lines are added from the Master's callback while tests read them, hence the
            // lock.
            Master = new Master(dir + "/a", devices, line => { lock (printed) printed.Add(line); });
            Master.Start();
            Driver = new RFDriver { ManualComPort = dir + "/b" };
            Driver.TestEvent += (s, e) => { lock (log) log.Add(e.Message); };
            Driver.Enable();
            // Blocks for up to 10 s until the master is found and every device in the list is
            // installed; the result of Wait is not checked.
            Wait(() => Driver.MasterPresent && Driver.InstalledDevices.Count == devices.Length);
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while callbacks keep adding lines.
        /// </summary>
        public string[] Printed { get { lock (printed) return printed.ToArray(); } }

        public string[] Log { get { lock (log) return log.ToArray(); } }

        /// <summary>
        /// Polls every 10 ms and returns false once more than the given time has passed. A
        /// condition that is already true returns at once without sleeping.
        /// </summary>
        public static bool Wait(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Waits up to 10 s for any printed line containing the text; Logs does the same over the
        /// driver's messages.
        /// </summary>
        public bool Prints(string text) => Wait(() => Printed.Any(l => l.Contains(text)));

        public bool Logs(string text) => Wait(() => Log.Any(l => l.Contains(text)));

        /// <summary>
        /// The driver and the Master are stopped before socat is killed. WaitForExit runs before
        /// the directory holding the links is deleted.
        /// </summary>
        public void Dispose()
        {
            Driver.Disable();
            Master.Stop();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
