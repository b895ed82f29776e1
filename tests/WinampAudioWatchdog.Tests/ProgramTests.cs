/*
 * Calls the program's entry point and its private restart tracking directly. The first test checks
 * the exit codes for a missing and a malformed config file, and the second checks pruning by the
 * time window and the alarm line in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// The audio tests and the watchdog runs share the device file and every process named winamp.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinampAudioWatchdog.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task MissingConfigGetsTheDefaultsSampleAndExit2_InvalidJsonExits1()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(dir, "config.json");

            Assert.Equal(2, await Program.Main(new[] { path }));
            var written = JsonSerializer.Deserialize<WatchdogConfig>(File.ReadAllText(path));
            // Comparing the serialized JSON checks every serialized setting of the written sample
            // against the defaults at once.
            Assert.Equal(JsonSerializer.Serialize(new WatchdogConfig()), JsonSerializer.Serialize(written));

            File.WriteAllText(path, "{ not json");
            Assert.Equal(1, await Program.Main(new[] { path }));
        }

        [Fact]
        public void RestartsOlderThanTheWindowDropOutOfTheAlarmCount()
        {
            string log = Path.GetTempFileName();
            Logger.Init(log);
            var trackRestart = typeof(Program).GetMethod("TrackRestart", BindingFlags.NonPublic | BindingFlags.Static)!;
            var cfg = new WatchdogConfig { AlarmAfterRestarts = 2, RestartWindowMinutes = 10 };
            var restartTimes = new List<DateTime> { DateTime.UtcNow.AddMinutes(-11), DateTime.UtcNow.AddMinutes(-9) };

            // The test expects the -11 minute entry, outside the 10 minute window, to be dropped
            // and this restart to be added. That leaves [-9 min, now]: two restarts, which reaches
            // AlarmAfterRestarts = 2 and logs the alarm.
            trackRestart.Invoke(null, new object[] { restartTimes, cfg });

            Assert.Equal(2, restartTimes.Count);
            Assert.Contains("ALARM: 2 restarts within 10 minutes.", File.ReadAllText(log));
        }
    }
}
