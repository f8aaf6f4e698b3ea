/*
 * Calls RuntimeRunner directly with the runtime that Playable puts in a game's build folder and
 * checks its log line by line. A runtime that cannot start makes Run throw but still leaves a log.
 * The last test checks the names KeyChip.SdlName gives keys.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DieHardCollection.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public async Task RunnerLogsBothPipesAndTheExitCode()
        {
            using (var c = new TempCollection())
            {
                c.Playable("dht");
                string runtime = Path.Combine(c.Game("dht"), "build", "psx-runtime.exe");
                // --disc names a file that does not exist, so the runtime writes to stderr and
                // exits with 2.
                RuntimeResult result = await RuntimeRunner.Run(runtime, "--game \"" + Path.Combine(c.Game("dht"), "game.toml") + "\" --disc missing.cue", c.Game("dht"));
                Assert.Equal(2, result.ExitCode);
                string[] log = File.ReadAllLines(result.LogPath);
                // The log starts with the runtime path, has the working directory on its third
                // line and ends with the exit code. Pipe output sits in between, each line
                // prefixed by its pipe.
                Assert.Equal("Runtime: " + runtime, log[0]);
                Assert.Equal("Working directory: " + c.Game("dht"), log[2]);
                Assert.Contains("[stdout] psx-runtime stand-in: --game " + Path.Combine(c.Game("dht"), "game.toml") + " --disc missing.cue", log);
                Assert.Contains("[stderr] missing --disc file: missing.cue", log);
                Assert.Equal("Exit code: 2", log[log.Length - 1]);
            }
        }

        [Fact]
        public async Task RunnerReportsARuntimeThatCannotStart()
        {
            using (var c = new TempCollection())
            {
                string runtime = Path.Combine(c.Game("dht"), "build", "psx-runtime.exe");
                // Playable is not called, so no runtime exists. The log still goes to logs/ under
                // the working directory given, here the root, and the exception message ends with
                // its path.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RuntimeRunner.Run(runtime, "", c.Root));
                string logPath = Directory.GetFiles(Path.Combine(c.Root, "logs"))[0];
                Assert.EndsWith("\n\nRuntime log:\n" + logPath, error.Message);
                Assert.Contains("Launcher error: ", File.ReadAllText(logPath));
            }
        }

        [Fact]
        public void KeysMapToSdlScancodeNames()
        {
            Assert.Equal("C", KeyChip.SdlName(Keys.C));
            Assert.Equal("7", KeyChip.SdlName(Keys.D7));
            Assert.Equal("F12", KeyChip.SdlName(Keys.F12));
            Assert.Equal("Keypad 3", KeyChip.SdlName(Keys.NumPad3));
            Assert.Equal("Keypad +", KeyChip.SdlName(Keys.Add));
            Assert.Equal("Backspace", KeyChip.SdlName(Keys.Back));
            Assert.Equal("\\", KeyChip.SdlName(Keys.OemPipe));
            // No key is held down here, so the left-hand modifier is assumed.
            Assert.Equal("Left Shift", KeyChip.SdlName(Keys.ShiftKey));
            Assert.Equal("Left Ctrl", KeyChip.SdlName(Keys.ControlKey));
            Assert.Equal("Left Alt", KeyChip.SdlName(Keys.Menu));
            // Keys with no mapped name give null.
            Assert.Null(KeyChip.SdlName(Keys.F13));
            Assert.Null(KeyChip.SdlName(Keys.VolumeUp));
        }
    }
}
