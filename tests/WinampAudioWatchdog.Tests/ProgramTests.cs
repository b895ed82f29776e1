using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// The audio tests share the device file.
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
            Assert.Equal(JsonSerializer.Serialize(new WatchdogConfig()), JsonSerializer.Serialize(written));

            File.WriteAllText(path, "{ not json");
            Assert.Equal(1, await Program.Main(new[] { path }));
        }
    }
}
