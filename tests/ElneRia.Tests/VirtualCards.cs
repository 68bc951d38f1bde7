/*
 * Starts each virtual card as a separate mono process, notes its pid in a per-slot file and polls
 * the reader list until that slot's reader shows or loses a card. Insert always calls Remove
 * first, so a slot holds at most one card process that this code knows of. The assembly attribute
 * runs tests one at a time, since they share these readers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SmartCard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRia.Tests
{
    /// <summary>
    /// Puts virtual cards into the two vpcd readers. The test script starts the first pair; a
    /// test that needs another card state replaces the card, noting its process in the run folder.
    /// </summary>
    public static class VirtualCards
    {
        public static readonly string[] Readers = { "Virtual PCD 00 00", "Virtual PCD 00 01" };
        public const string Pin = "123456", Puk = "12345678", TransportPin = "12345";

        private static string PidFile(int slot)
        {
            // Without ELNERIA_RUN, pid files go to an elneria folder under the temp path; the
            // folder is created so the write in Insert does not fail.
            var folder = Environment.GetEnvironmentVariable("ELNERIA_RUN") ?? Path.Combine(Path.GetTempPath(), "elneria");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "card" + slot + ".pid");
        }

        /// <summary>
        /// A fresh card of the type ("5.0", "5.3") and state ("activated", "transport").
        /// </summary>
        public static void Insert(int slot, string type, string state, string options = "")
        {
            Remove(slot);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VirtualCard.exe");
            // The port is 35963 plus the slot, so slot 1 listens on 35964.
            var process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --type {1} --port {2} --state {3} {4}", exe, type, 35963 + slot, state, options))
            {
                UseShellExecute = false
            });
            File.WriteAllText(PidFile(slot), process.Id.ToString());
            WaitFor(slot, true);
        }

        public static void Remove(int slot)
        {
            var pidFile = PidFile(slot);
            if (!File.Exists(pidFile))
                return;
            try
            {
                // GetProcessById throws ArgumentException when that pid has no running process;
                // the pid file is then still deleted and the reader awaited.
                var process = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
                process.Kill();
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
            File.Delete(pidFile);
            WaitFor(slot, false);
        }

        public static void WaitFor(int slot, bool present)
        {
            // 300 polls of 100 ms give about 30 seconds before the TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                if (CardReader.ReaderListWithCard.Contains(Readers[slot]) == present)
                    return;
                Thread.Sleep(100);
            }
            throw new TimeoutException(Readers[slot] + (present ? " got no card." : " kept its card."));
        }
    }
}
