using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace WinampAudioWatchdog.Tests
{
    // Runs the built program as a child process with the player stand-in stubs/winamp.
    public class WatchdogLoopTests : IDisposable
    {
        /// <summary>
        /// The space in the folder name makes the config, clip and log paths need quoting, and the
        /// GUID keeps runs apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "watchdog run " + Guid.NewGuid().ToString("N"));
        private readonly string _log;
        private Process? _program;
        /// <summary>
        /// Index in the log text just past the last match; WaitFor searches only from here.
        /// </summary>
        private int _logPosition;

        public WatchdogLoopTests()
        {
            Directory.CreateDirectory(_dir);
            _log = Path.Combine(_dir, "watchdog.log");
            KillPlayers();
        }

        // A player killed after its watchdog is gone stays listed until init reaps it, so this waits for that.
        private static void KillPlayers()
        {
            var clock = Stopwatch.StartNew();
            Process[] players;
            while ((players = Process.GetProcessesByName("winamp")).Length > 0 && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                foreach (var player in players)
                    player.Kill(entireProcessTree: true);
                Thread.Sleep(100);
            }
        }

        private WatchdogConfig Config(float sample)
        {
            string clip = Path.Combine(_dir, "clip.raw");
            // Eight equal samples: 0f makes a silent clip and 0.5f one at about -6 dB.
            var samples = new float[8];
            Array.Fill(samples, sample);
            File.WriteAllBytes(clip, AudioLevelMonitorTests.Floats(samples));

            string winamp = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/winamp"));
            return new WatchdogConfig
            {
                WinampPath = winamp, PlaylistOrUrl = clip, LogFile = _log,
                SilenceSeconds = 6, RestartCooldownSeconds = 3, AlarmAfterRestarts = 2
            };
        }

        private void Start(WatchdogConfig cfg)
        {
            string configPath = Path.Combine(_dir, "config.json");
            File.WriteAllText(configPath, JsonSerializer.Serialize(cfg));
            // ArgumentList passes each argument on its own, so a config path with a space stays
            // one argument.
            var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "WinampAudioWatchdog.dll"), configPath } };
            _program = Process.Start(psi);
        }

        // Waits for the text in the log after the previous match, so the lines are checked in turn.
        private void WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            string log = "";
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                log = File.Exists(_log) ? File.ReadAllText(_log) : "";
                int at = log.IndexOf(text, _logPosition, StringComparison.Ordinal);
                if (at >= 0)
                {
                    _logPosition = at + text.Length;
                    return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail($"'{text}' not logged after position {_logPosition}:\n{log}");
        }

        [Fact]
        public void StartsOnLaunch_RestartsAfterSilenceAndWhenKilled_RaisesAlarm()
        {
            var cfg = Config(0f);
            Start(cfg);

            WaitFor("Winamp is not running on launch.");
            WaitFor($"Starting Winamp: {cfg.WinampPath} {cfg.PlaylistOrUrl}");
            // With a silent clip no audio is ever seen, so after SilenceSeconds (6) the watchdog
            // reports silence and starts the player again.
            WaitFor("Silence detected");
            WaitFor("Starting Winamp:");
            var clock = Stopwatch.StartNew();
            // Waits until the restarted player is listed, so the kill below hits it instead of
            // racing its launch.
            while (Process.GetProcessesByName("winamp").Length == 0 && clock.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            KillPlayers();
            WaitFor("Winamp process is not running.");
            WaitFor("Starting Winamp:");
            // The silence restart and the kill restart are two within the window, meeting
            // AlarmAfterRestarts = 2.
            WaitFor("ALARM: 2 restarts within 10 minutes.");
        }

        [Fact]
        public void KeepsRunningAndRetriesWhenThePlayerPathIsMissing()
        {
            var cfg = Config(0f);
            cfg.WinampPath = Path.Combine(_dir, "no-player");
            Start(cfg);

            // The failed launch is logged, and the program keeps looping and logs the same error
            // from its main loop.
            WaitFor("Cannot start Winamp on launch: Winamp executable not found");
            WaitFor("Winamp process is not running.");
            WaitFor("Main loop error: Winamp executable not found");
        }

        [Fact]
        public void PlaysTheClipInAFolderWithASpace_RestartsAfterFailedStreamChecks_StopsOnCtrlC()
        {
            var cfg = Config(0.5f);
            // Nothing listens on this free port, so every check fails; with a 1 s interval and
            // threshold 2, a restart follows the second failure.
            cfg.StreamHealthcheckUrl = $"http://127.0.0.1:{StreamHealthcheckTests.FreePort()}/";
            cfg.StreamHealthcheckIntervalSeconds = 1;
            cfg.StreamHealthcheckTimeoutSeconds = 1;
            cfg.StreamHealthcheckFailThreshold = 2;
            Start(cfg);

            WaitFor("Winamp is not running on launch.");
            WaitFor("Stream healthcheck fail 2/2.");
            WaitFor("Restarting Winamp, reason: stream healthcheck failed 2x");
            // By the next restart after the cooldown, a clip that did not play would have been silent too long.
            WaitFor("Restarting Winamp, reason: stream healthcheck failed");
            // kill -INT sends SIGINT, the Ctrl+C signal, and the test expects an orderly stop with
            // exit code 0.
            Process.Start("kill", $"-INT {_program!.Id}").WaitForExit();
            WaitFor("WinampAudioWatchdog stopped.");
            Assert.True(_program.WaitForExit(10000));
            Assert.Equal(0, _program.ExitCode);
            // At 0.5 the clip is audible, so no silence may be logged across the restarts.
            Assert.DoesNotContain("Silence detected", File.ReadAllText(_log));
        }

        public void Dispose()
        {
            KillPlayers();
            if (_program is { HasExited: false })
                _program.Kill(entireProcessTree: true);
            // Kills the players again, since one the watchdog launched just before it was killed
            // can still show up.
            KillPlayers();
            File.Delete(AudioLevelMonitorTests.DeviceFile);
            Directory.Delete(_dir, recursive: true);
        }
    }
}
