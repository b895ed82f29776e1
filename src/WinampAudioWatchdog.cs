/*
 * Keeps Winamp playing by restarting it when the system's audio output stays quiet, when no Winamp
 * process exists, or when an optional stream URL keeps failing an HTTP probe. Main loads a JSON
 * config, writing a sample and exiting if none exists, then sets up Logger and starts
 * AudioLevelMonitor. The monitor's capture callback records the latest peak level and the last
 * time it reached the threshold, under a lock. Main polls those values once a second. Every
 * restart goes through RestartWinamp (kill, pause, start), then sets a shared cooldown and calls
 * TrackRestart, which counts recent restarts for the alarm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace WinampAudioWatchdog
{
    /// <summary>
    /// Deserialized from JSON with case-insensitive names, so any property missing from the file
    /// keeps the default shown here; the same defaults are written out as the sample config.
    /// </summary>
    public sealed class WatchdogConfig
    {
        public string WinampPath { get; set; } = @"C:\Program Files (x86)\Winamp\winamp.exe";
        public string PlaylistOrUrl { get; set; } = @"C:\radio\stream.m3u";
        public string LogFile { get; set; } = @"C:\radio\winamp-watchdog.log";

        // dB. -45 köszöne alig hallható zaj is nem elég; hálózati stream jelnél már -45 körül se legyen ott.
        public double SilenceThresholdDb { get; set; } = -45;
        /// <summary>
        /// Compared against the time since the last buffer at or above SilenceThresholdDb, not
        /// against the current level alone.
        /// </summary>
        public int SilenceSeconds { get; set; } = 30;
        /// <summary>
        /// While this cooldown runs, no restart of any kind happens, but healthcheck failures still
        /// accumulate.
        /// </summary>
        public int RestartCooldownSeconds { get; set; } = 90;
        /// <summary>
        /// Checked only outside cooldown, on every one-second loop pass.
        /// </summary>
        public bool RestartIfWinampNotRunning { get; set; } = true;

        // Opcionális: streamhez HTTP szintű gyors jelzés. Ha rossz a URL, nem kell várni a hangcsendig.
        public string StreamHealthcheckUrl { get; set; } = "";
        public int StreamHealthcheckIntervalSeconds { get; set; } = 30;
        /// <summary>
        /// Serves both as the HttpClient timeout and as the linked cancellation for the whole
        /// check; the body read is further capped at min(4, this) seconds.
        /// </summary>
        public int StreamHealthcheckTimeoutSeconds { get; set; } = 8;
        public int StreamHealthcheckFailThreshold { get; set; } = 3;

        // Alarmhoz nem csak Winamp nullázódjon, hanem riasztás írjon logba / stdout-ba.
        public int AlarmAfterRestarts { get; set; } = 3;
        /// <summary>
        /// Sliding window used by TrackRestart; older restart times are pruned on each restart.
        /// </summary>
        public int RestartWindowMinutes { get; set; } = 10;
        /// <summary>
        /// Checked once at launch, outside the cooldown and restart counting.
        /// </summary>
        public bool StartWinampOnLaunchIfMissing { get; set; } = true;
    }

    /// <summary>
    /// Measures the mixed output of the default playback device through WASAPI loopback, not Winamp
    /// alone. The capture thread writes the fields and the main loop reads them, hence the lock.
    /// </summary>
    public sealed class AudioLevelMonitor : IDisposable
    {
        private readonly object _lock = new();
        private double _lastDb = -120;
        /// <summary>
        /// Starts at construction so silence is timed from startup; if no buffers arrive at all,
        /// this never advances and the main loop sees the silence grow.
        /// </summary>
        private DateTime _lastAudioSeenUtc = DateTime.UtcNow;
        private WasapiLoopbackCapture? _capture;
        private bool _started;

        public double LastDb { get { lock (_lock) return _lastDb; } }
        public DateTime LastAudioSeenUtc { get { lock (_lock) return _lastAudioSeenUtc; } }

        /// <summary>
        /// A second call does nothing, and the threshold is captured by the closure, so it cannot
        /// change afterwards. Exceptions from the capture propagate, and Main then exits with code
        /// 1.
        /// </summary>
        public void Start(double silenceThresholdDb)
        {
            if (_started) return;

            _capture = new WasapiLoopbackCapture();
            _capture.DataAvailable += (_, e) =>
            {
                // The peak is computed outside the lock so the lock is held only for the two
                // assignments.
                var db = CalculatePeakDb(e.Buffer, e.BytesRecorded, _capture.WaveFormat);
                lock (_lock)
                {
                    _lastDb = db;
                    // LastDb always follows the newest buffer, but only loud-enough buffers reset
                    // the silence clock: with a threshold of -45, a buffer peaking at -50 dB
                    // updates LastDb and leaves the timestamp alone.
                    if (db >= silenceThresholdDb)
                        _lastAudioSeenUtc = DateTime.UtcNow;
                }
            };

            // Only logs; capture is not restarted, so after a stop the timestamp freezes and
            // silence restarts follow.
            _capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null)
                    Logger.Log("Audio capture stopped with exception: " + e.Exception.Message);
                else
                    Logger.Log("Audio capture stopped.");
            };

            _capture.StartRecording();
            _started = true;
        }

        /// <summary>
        /// Returns the dBFS of the largest absolute sample over all channels in the buffer. For
        /// example, a 16-bit sample of 16384 gives 0.5 and 20·log10(0.5) ≈ -6 dB, and a float
        /// sample of 0.01 gives -40 dB.
        /// </summary>
        private static double CalculatePeakDb(byte[] buffer, int bytesRecorded, WaveFormat format)
        {
            if (bytesRecorded <= 0) return -120;

            double peak = 0;

            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                // Integer division drops any trailing partial sample.
                int samples = bytesRecorded / 4;
                for (int i = 0; i < samples; i++)
                {
                    float f = BitConverter.ToSingle(buffer, i * 4);
                    double a = Math.Abs(f);
                    if (a > peak) peak = a;
                }
            }
            else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
            {
                // Dividing by 32768 maps -32768 to exactly 1.0 (0 dB).
                int samples = bytesRecorded / 2;
                for (int i = 0; i < samples; i++)
                {
                    short s = BitConverter.ToInt16(buffer, i * 2);
                    double a = Math.Abs(s / 32768.0);
                    if (a > peak) peak = a;
                }
            }
            else
            {
                // Ritka eset: biztonságos, de pontatlan fallback. Winampnál nagy valószínűséggel fut float32/pcm16 a loopbackon.
                int samples = bytesRecorded / 4;
                for (int i = 0; i < samples; i++)
                {
                    float f = BitConverter.ToSingle(buffer, i * 4);
                    double a = Math.Abs(f);
                    if (a > peak) peak = a;
                }
            }

            // The cutoff 1e-6 is itself -120 dB, so the floor matches what the formula would give
            // there.
            if (peak <= 0.000001) return -120;
            return 20 * Math.Log10(peak);
        }

        /// <summary>
        /// Runs when Main returns, through its using declaration. Errors from stopping or disposing
        /// are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _capture?.StopRecording();
                _capture?.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// Writes each line to the console and appends it to the file. The lock serializes calls from
    /// the capture thread and the main loop. Timestamps use local time, while the watchdog's timing
    /// uses UTC.
    /// </summary>
    public static class Logger
    {
        private static string _logFile = @"C:\radio\winamp-watchdog.log";
        private static readonly object _lock = new();

        /// <summary>
        /// Main calls this right after loading the config; a bare file name has no directory part,
        /// so nothing is created.
        /// </summary>
        public static void Init(string logFile)
        {
            _logFile = logFile;
            string? dir = Path.GetDirectoryName(_logFile);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
        }

        public static void Log(string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                // The file is opened and closed on every call, and any I/O exception goes to the
                // caller.
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// Matches every process named winamp, not only one this program started.
    /// </summary>
    public static class WinampControl
    {
        public static bool IsRunning()
        {
            return Process.GetProcessesByName("winamp").Length > 0;
        }

        public static void Kill()
        {
            // Each process is killed with its tree and waited on for up to 5 s; a failure is
            // logged and the loop moves on to the next process.
            foreach (var p in Process.GetProcessesByName("winamp"))
            {
                try
                {
                    Logger.Log($"Killing Winamp PID {p.Id}");
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to kill Winamp PID {p.Id}: {ex.Message}");
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Throws if the executable is missing and returns once the process is launched, without
        /// checking that playback starts; callers catch the exception.
        /// </summary>
        public static void Start(string winampPath, string playlistOrUrl)
        {
            if (!File.Exists(winampPath))
                throw new FileNotFoundException("Winamp executable not found: " + winampPath);

            var psi = new ProcessStartInfo
            {
                FileName = winampPath,
                Arguments = QuoteArgument(playlistOrUrl),
                UseShellExecute = false
            };
            psi.WorkingDirectory = Path.GetDirectoryName(winampPath) ?? Environment.CurrentDirectory;
            Logger.Log("Starting Winamp: " + winampPath + " " + playlistOrUrl);
            Process.Start(psi);
        }

        /// <summary>
        /// Blank input yields no argument and already-quoted input is passed unchanged. Otherwise
        /// the value is wrapped in quotes, so C:\my radio\a.m3u becomes "C:\my radio\a.m3u".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return "";
            if (arg.StartsWith("\"") && arg.EndsWith("\"")) return arg;
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Returns true when no URL is configured, or when the response has a success status and at
    /// least one body byte. Every error, including cancellation of the caller's token, is logged
    /// and returned as false instead of thrown.
    /// </summary>
    public static class StreamHealthcheck
    {
        public static async Task<bool> CheckAsync(WatchdogConfig cfg, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(cfg.StreamHealthcheckUrl))
                return true;

            try
            {
                // The timer starts before the request, so the linked token bounds headers and body
                // reads together and also follows Ctrl+C.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(cfg.StreamHealthcheckTimeoutSeconds));

                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.None,
                    AllowAutoRedirect = true
                };
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(cfg.StreamHealthcheckTimeoutSeconds)
                };

                using var req = new HttpRequestMessage(HttpMethod.Get, cfg.StreamHealthcheckUrl);
                req.Headers.UserAgent.ParseAdd("WinampAudioWatchdog/1.0");
                // ResponseHeadersRead returns once headers arrive, so an endless stream body is
                // not buffered.
                using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);

                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Log($"Stream healthcheck HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return false;
                }

                // Nem töltjük le a teljes streamet, csak 1-2 másodpercnyi adatot kérünk.
                await using var stream = await resp.Content.ReadAsStreamAsync(timeoutCts.Token);
                var buf = new byte[4096];
                int total = 0;
                // A timeout of 8 gives a 4 s deadline, and a timeout of 2 gives 2 s.
                var deadline = DateTime.UtcNow.AddSeconds(Math.Min(4, cfg.StreamHealthcheckTimeoutSeconds));

                // Reading stops at 4096 bytes or after min(4, timeout) seconds, whichever comes
                // first. Any single byte counts as success, even when a later read runs into the
                // timeout.
                while (DateTime.UtcNow < deadline && total < buf.Length)
                {
                    int read;
                    try
                    {
                        // The deadline is checked only between reads. If the first read blocks, it
                        // ends when the linked token fires and the outer catch returns false.
                        read = await stream.ReadAsync(buf.AsMemory(), timeoutCts.Token);
                    }
                    catch (OperationCanceledException) when (total > 0)
                    {
                        break;
                    }
                    // Zero means the server ended the body.
                    if (read <= 0) break;
                    total += read;
                }

                // A success status with an empty body still fails.
                if (total <= 0)
                {
                    Logger.Log("Stream healthcheck got no audio bytes.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Stream healthcheck failed: " + ex.Message);
                return false;
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Indented output is used for the sample file. Ignore condition Never writes every
        /// property, empty strings included.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        public static async Task<int> Main(string[] args)
        {
            // A relative path resolves against the current directory.
            string configPath = args.Length > 0 ? args[0] : "config.json";

            // Exit code 2 means a sample was written and nothing was monitored.
            if (!File.Exists(configPath))
            {
                var sample = new WatchdogConfig();
                File.WriteAllText(configPath, JsonSerializer.Serialize(sample, JsonOptions));
                Console.WriteLine("Config did not exist, created sample: " + Path.GetFullPath(configPath));
                Console.WriteLine("Edit config and start again.");
                return 2;
            }

            WatchdogConfig cfg;
            try
            {
                var json = File.ReadAllText(configPath);
                // A JSON literal null deserializes to null and is turned into an error, which
                // gives exit code 1.
                cfg = JsonSerializer.Deserialize<WatchdogConfig>(json, JsonOptions)
                      ?? throw new Exception("Config deserialize returned null.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot read config " + configPath + ": " + ex.Message);
                return 1;
            }

            // This runs before capture starts, so a capture failure message goes to the configured
            // file.
            Logger.Init(cfg.LogFile);
            Logger.Log("WinampAudioWatchdog starting.");

            using var audio = new AudioLevelMonitor();
            try
            {
                audio.Start(cfg.SilenceThresholdDb);
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot start WASAPI loopback capture: " + ex.Message);
                Logger.Log("This must run on Windows with an active audio output device.");
                return 1;
            }

            // This attempt sets no cooldown and records no restart, so if it fails the loop can
            // restart straight away.
            if (cfg.StartWinampOnLaunchIfMissing && !WinampControl.IsRunning())
            {
                Logger.Log("Winamp is not running on launch.");
                try
                {
                    RestartWinamp(cfg, "startup missing process");
                }
                catch (Exception ex)
                {
                    // A failed start is logged as in the loop below, which then tries again.
                    Logger.Log("Cannot start Winamp on launch: " + ex.Message);
                }
            }

            // MinValue means the first pass is outside cooldown and runs the first healthcheck
            // immediately.
            DateTime cooldownUntilUtc = DateTime.MinValue;
            DateTime lastHealthcheckUtc = DateTime.MinValue;
            int healthcheckFails = 0;
            var restartTimes = new List<DateTime>();

            using var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive so the loop exits normally and the using
            // disposals run; cancelling wakes any pending Task.Delay.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                Logger.Log("Ctrl+C received, exiting.");
                cts.Cancel();
            };

            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    double db = audio.LastDb;
                    // If audio was last seen at 12:00:00 and now is 12:00:31, the result is 31,
                    // which is at least the default 30, so a restart follows.
                    double secondsSilent = (now - audio.LastAudioSeenUtc).TotalSeconds;
                    // Computed once per pass and used by all three checks.
                    bool inCooldown = now < cooldownUntilUtc;

                    // Order matters: a missing process is handled first, then silence, then the
                    // healthcheck, and any restart skips the rest of the pass. A restart does not
                    // reset the silence clock, so if audio stays quiet another silence restart
                    // fires as soon as the cooldown ends.
                    if (!inCooldown && cfg.RestartIfWinampNotRunning && !WinampControl.IsRunning())
                    {
                        Logger.Log("Winamp process is not running.");
                        RestartWinamp(cfg, "process missing");
                        // If RestartWinamp throws, this line and TrackRestart are skipped and the
                        // general catch retries after 3 s without any cooldown.
                        cooldownUntilUtc = DateTime.UtcNow.AddSeconds(cfg.RestartCooldownSeconds);
                        TrackRestart(restartTimes, cfg);
                        await Task.Delay(1000, cts.Token);
                        continue;
                    }

                    if (!inCooldown && secondsSilent >= cfg.SilenceSeconds)
                    {
                        Logger.Log($"Silence detected for {secondsSilent:F0}s, last level {db:F1} dB.");
                        RestartWinamp(cfg, $"silence {secondsSilent:F0}s");
                        cooldownUntilUtc = DateTime.UtcNow.AddSeconds(cfg.RestartCooldownSeconds);
                        TrackRestart(restartTimes, cfg);
                        await Task.Delay(1000, cts.Token);
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(cfg.StreamHealthcheckUrl))
                    {
                        // The interval is measured from the start of the previous check's pass,
                        // and the await pauses the loop for up to the timeout.
                        if ((now - lastHealthcheckUtc).TotalSeconds >= cfg.StreamHealthcheckIntervalSeconds)
                        {
                            lastHealthcheckUtc = now;
                            bool ok = await StreamHealthcheck.CheckAsync(cfg, cts.Token);
                            if (ok)
                            {
                                if (healthcheckFails > 0)
                                    Logger.Log("Stream healthcheck recovered.");
                                healthcheckFails = 0;
                            }
                            else
                            {
                                healthcheckFails++;
                                Logger.Log($"Stream healthcheck fail {healthcheckFails}/{cfg.StreamHealthcheckFailThreshold}.");
                                // During cooldown the count can pass the threshold; a restart then
                                // needs one more failed check after the cooldown. With a threshold
                                // of 3, failures 1, 2 and 3 outside cooldown cause a restart and
                                // reset the count to 0.
                                if (!inCooldown && healthcheckFails >= cfg.StreamHealthcheckFailThreshold)
                                {
                                    RestartWinamp(cfg, $"stream healthcheck failed {healthcheckFails}x");
                                    cooldownUntilUtc = DateTime.UtcNow.AddSeconds(cfg.RestartCooldownSeconds);
                                    TrackRestart(restartTimes, cfg);
                                    healthcheckFails = 0;
                                }
                            }
                        }
                    }

                    await Task.Delay(1000, cts.Token);
                }
                catch (TaskCanceledException)
                {
                    // Task.Delay throws this when Ctrl+C cancels the token.
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log("Main loop error: " + ex.Message);
                    // This delay ignores the token, so Ctrl+C here takes effect after it ends,
                    // when the while condition is checked.
                    await Task.Delay(3000);
                }
            }

            Logger.Log("WinampAudioWatchdog stopped.");
            return 0;
        }

        /// <summary>
        /// Runs synchronously on the loop, blocking it for the 3 s pause plus up to 5 s per killed
        /// process; an exception from Start propagates to the caller.
        /// </summary>
        private static void RestartWinamp(WatchdogConfig cfg, string reason)
        {
            Logger.Log("Restarting Winamp, reason: " + reason);
            WinampControl.Kill();
            Thread.Sleep(3000);
            WinampControl.Start(cfg.WinampPath, cfg.PlaylistOrUrl);
        }

        /// <summary>
        /// Adds the current time, prunes times older than the window, and logs an alarm while the
        /// count is at least AlarmAfterRestarts. With a window of 10 and an alarm count of 3,
        /// restarts at 0, 4 and 9 minutes alarm on the third. A restart at minute 15 prunes the
        /// entries at 0 and 4, leaving a count of 2 and no alarm.
        /// </summary>
        private static void TrackRestart(List<DateTime> restartTimes, WatchdogConfig cfg)
        {
            var now = DateTime.UtcNow;
            restartTimes.Add(now);
            restartTimes.RemoveAll(t => (now - t).TotalMinutes > cfg.RestartWindowMinutes);
            if (restartTimes.Count >= cfg.AlarmAfterRestarts)
            {
                Logger.Log($"ALARM: {restartTimes.Count} restarts within {cfg.RestartWindowMinutes} minutes.");
            }
        }
    }
}
