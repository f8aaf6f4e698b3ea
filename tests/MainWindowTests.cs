/*
 * Drives CollectionForm against a throwaway collection folder and checks what its status text and
 * buttons show for each state of an edition: disc found or missing, runtime built or not, config
 * present or not. Private fields and the protected key handler are reached by name through
 * FormDriver and reflection, so renaming a field in the form breaks these tests without a compile
 * error. The play tests run the runtime through the form and then read the log it leaves in the
 * game's logs folder. The last test starts the copied launcher as its own process for screenshot
 * and import.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DieHardCollection.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Reads the form's private status text by field name. The tests read it right after the
        /// form is built or right after a refresh click.
        /// </summary>
        static string Status(CollectionForm form) { return FormDriver.Field<string>(form, "status"); }
        static FlatButton Button(CollectionForm form, string name) { return FormDriver.Field<FlatButton>(form, name); }

        /// <summary>
        /// Puts an ISO image under discs/ and saves a registration for it in the game folder,
        /// recording the file's full path, length and last-write time in UTC ticks.
        /// PlayRunsTheRuntimeAndLogsIt expects this path to come back as the --disc argument.
        /// </summary>
        static void Disc(TempCollection c, string id)
        {
            var disc = new FileInfo(c.Write("discs/" + id + ".iso", Images.Iso("SLUS_001.19")));
            new DiscRegistration { Source = disc.FullName, Size = disc.Length, ModifiedTicks = disc.LastWriteTimeUtc.Ticks }.Save(c.Game(id));
        }

        [Fact]
        public void EditionsShowTheirDiscAndReadyState()
        {
            using (var c = new TempCollection())
            {
                // The first edition gets its disc as a cue sheet plus raw bin inside its own
                // folder, with no registration, and still reads as READY.
                c.Write("games/dht/disc/game.cue", Images.Cue("game.bin"));
                c.Write("games/dht/disc/game.bin", Images.Raw(Images.Iso("SLUS_001.19")));
                c.Playable("dht");
                using (var form = new CollectionForm(c.Root, false))
                {
                    form.Show();
                    Assert.StartsWith("READY", Status(form));
                    Assert.True(Button(form, "play").Enabled);
                    Assert.True(Button(form, "options").Enabled);
                    // Index 1 has no disc anywhere in this collection, so both play and options
                    // turn off.
                    form.SelectForScreenshot(1);
                    Assert.StartsWith("DISC MISSING", Status(form));
                    Assert.False(Button(form, "play").Enabled);
                    Assert.False(Button(form, "options").Enabled);
                    // The arrow keys wrap, and 1-6 pick an edition.
                    form.SelectForScreenshot(0);
                    Press(form, Keys.Up);
                    // Up from index 0 wraps to 5, the last edition, while Down from 2 simply moves
                    // to 3.
                    Assert.Equal(5, FormDriver.Field<int>(form, "selected"));
                    form.SelectForScreenshot(2);
                    Press(form, Keys.Down);
                    Assert.Equal(3, FormDriver.Field<int>(form, "selected"));
                }
            }
        }

        static void Play(CollectionForm form)
        {
            // With a SynchronizationContext set, awaits begun by the click handler post their
            // continuations to this Pump instead of running them on the thread pool.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new Pump());
            Button(form, "play").PerformClick();
        }

        static void Press(Form form, Keys key)
        {
            // Reading form.Handle creates the window handle if needed. ProcessCmdKey is protected,
            // so it is called through reflection with the message and key, without going through a
            // message loop.
            Message msg = Message.Create(form.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            typeof(CollectionForm).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { msg, key });
        }

        [Fact]
        public void StatusNamesWhatIsMissing()
        {
            using (var c = new TempCollection())
            {
                Disc(c, "dht");
                using (var form = new CollectionForm(c.Root, false))
                {
                    // The disc is registered but no runtime is built yet.
                    Assert.StartsWith("BUILD REQUIRED", Status(form));
                    c.Playable("dht");
                    // The runtime is now in place but game.toml is gone. The status moves on only
                    // after a refresh, so a click is needed after each change.
                    File.Delete(Path.Combine(c.Game("dht"), "game.toml"));
                    Button(form, "refresh").PerformClick();
                    Assert.StartsWith("CONFIG REQUIRED", Status(form));
                    Assert.False(Button(form, "play").Enabled);
                    c.Write("games/dht/game.toml", "id = \"dht\"\n");
                    Button(form, "refresh").PerformClick();
                    // A registration without the reference note is an alternate rip.
                    Assert.Equal("READY  ·  boot code verified; alternate rip", Status(form));
                    // The alternate-rip note also switches the status colour to Theme.Warn.
                    Assert.Equal(Theme.Warn, FormDriver.Field<Color>(form, "statusColor"));
                }
            }
        }

        [Fact]
        public void PlayRunsTheRuntimeAndLogsIt()
        {
            using (var c = new TempCollection())
            {
                Disc(c, "dht");
                c.Playable("dht");
                using (var form = new CollectionForm(c.Root, false))
                {
                    form.Show();
                    Play(form);
                    // Polls until the runtime has exited. The current status is passed as the
                    // failure message, so a hang or an error shows what the form said.
                    Assert.True(FormDriver.Until(() => Status(form).StartsWith("RUNTIME CLOSED")), Status(form));
                    string log = File.ReadAllText(Directory.GetFiles(Path.Combine(c.Game("dht"), "logs"))[0]);
                    // By default both paths are quoted: --game points at the game's game.toml and
                    // --disc at the registered file in discs/.
                    Assert.Contains("Arguments: --game \"" + Path.Combine(c.Game("dht"), "game.toml") + "\" --disc \"" + Path.Combine(c.Root, "discs", "dht.iso") + "\"", log);
                    Assert.Contains("[stdout] psx-runtime stand-in: --game", log);
                    Assert.Contains("[stderr] ", log);
                    Assert.Contains("Exit code: 0", log);
                    // Play is usable again once the runtime has closed.
                    Assert.True(Button(form, "play").Enabled);
                }
            }
        }

        [Fact]
        public void LaunchArgsFileReplacesTheArguments()
        {
            using (var c = new TempCollection())
            {
                Disc(c, "dht");
                c.Playable("dht");
                // The placeholders {disc} and {game} become the registered disc and the game
                // folder, inserted unquoted. The file's leading spaces and final newline are
                // trimmed, so the logged line ends right after the game path.
                c.Write("games/dht/launch-args.txt", "  --disc {disc} --boot-dir {game}\n");
                using (var form = new CollectionForm(c.Root, false))
                {
                    form.Show();
                    Play(form);
                    Assert.True(FormDriver.Until(() => Status(form).StartsWith("RUNTIME CLOSED")), Status(form));
                    string log = File.ReadAllText(Directory.GetFiles(Path.Combine(c.Game("dht"), "logs"))[0]);
                    Assert.Contains("Arguments: --disc " + Path.Combine(c.Root, "discs", "dht.iso") + " --boot-dir " + c.Game("dht") + "\n", log);
                }
            }
        }

        [Fact]
        public void GameFilesOpensTheGameFolder()
        {
            using (var c = new TempCollection())
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                // Puts the repo's stubs folder first on PATH, so any program the form starts by
                // name is looked up there first. PATH is process-wide, so the finally block puts
                // it back even when an assert fails.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(TempCollection.Repo, "stubs") + ":" + path);
                try
                {
                    using (var form = new CollectionForm(c.Root, false))
                    {
                        // Index 4 is the dht2-pal edition, and its folder exists after the click.
                        form.SelectForScreenshot(4);
                        Button(form, "files").PerformClick();
                        Assert.True(Directory.Exists(c.Game("dht2-pal")));
                    }
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        [Fact]
        public void DocsWikiAndFeedbackFollowTheirFiles()
        {
            using (var c = new TempCollection())
            {
                using (var form = new CollectionForm(c.Root, false))
                {
                    // With none of the three files present, all three buttons start disabled.
                    Assert.False(Button(form, "docs").Enabled);
                    Assert.False(Button(form, "wiki").Enabled);
                    Assert.False(Button(form, "feedback").Enabled);
                }
                c.Write("games/dht/docs/index.html", "<html></html>");
                c.Write("wiki/index.html", "<html></html>");
                c.Write("launcher/feedback.ini", "repository = owner/name\n");
                // Enablement is decided when the form is built, so a new form is needed to see the
                // files written above.
                using (var form = new CollectionForm(c.Root, false))
                {
                    Assert.True(Button(form, "docs").Enabled);
                    Assert.True(Button(form, "wiki").Enabled);
                    Assert.True(Button(form, "feedback").Enabled);
                }
            }
        }

        [Fact]
        public void FeedbackSettingsAcceptOnlyRepositoriesAndVersions()
        {
            using (var c = new TempCollection())
            {
                // Each call overwrites feedback.ini and reloads it, so every assert below sees
                // only its own text.
                Func<string, FeedbackSettings> load = text => { c.Write("launcher/feedback.ini", text); return FeedbackSettings.Load(c.Root); };
                // With no file yet, the repository is empty.
                Assert.Equal("", FeedbackSettings.Load(c.Root).Repository);
                // A full URL to the same host, in any letter case and with a trailing slash, is
                // cut down to owner/name.
                Assert.Equal("owner/name", load("repository = https://GitHub.com/owner/name/\n").Repository);
                Assert.Equal("a-b/c.d_e", load("  repository=a-b/c.d_e").Repository);
                // Each of these gives an empty repository: a leading hyphen, a ".." name, another
                // host, a second repository line and a line commented out with ';'.
                Assert.Equal("", load("repository = -owner/name").Repository);
                Assert.Equal("", load("repository = owner/..").Repository);
                Assert.Equal("", load("repository = https://example.com/owner/name").Repository);
                Assert.Equal("", load("repository = owner/name\nrepository = bad").Repository);
                Assert.Equal("", load("; repository = owner/name").Repository);
                // A later invalid version line does not displace the valid one. A 65-character
                // version falls back to "development".
                Assert.Equal("1.2.0-beta", load("version = 1.2.0-beta\nversion = -bad").Version);
                Assert.Equal("development", load("version = " + new string('9', 65)).Version);
            }
        }

        [Fact]
        public void IssueUrlEscapesTitleAndBody()
        {
            var settings = new FeedbackSettings { Repository = "owner/name", Version = "1.0" };
            // Pal(...) turns the edition into its PAL form. The title gets the region label, and
            // the body lists the PAL serial rather than the one given to the constructor.
            var game = new Game("dht", "DIE HARD", "TRILOGY", "1996", "d", "p", "SLUS-00119", "t", "m", "b", Color.Red).Pal("SLES-00445");
            string url = settings.IssueUrl(game);
            Assert.StartsWith("https://github.com/owner/name/issues/new?template=feedback.md&title=%5BFeedback%5D%20DIE%20HARD%20TRILOGY%20%28PAL%20%C2%B7%20EUROPE%29&body=%23%23%20Game", url);
            Assert.Contains("%0A-%20Disc%20serial%3A%20SLES-00445%0A", url);
            // Without a repository there is nothing to link to, so IssueUrl gives null.
            Assert.Null(new FeedbackSettings().IssueUrl(game));
        }

        [Fact]
        public void ScreenshotAndImportRunFromTheLauncherFolder()
        {
            using (var c = new TempCollection())
            {
                // The built exe and its tools folder are copied into launcher/ inside the
                // collection root, so the process under test runs from there.
                string launcher = Path.Combine(c.Root, "launcher");
                Directory.CreateDirectory(Path.Combine(launcher, "tools"));
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                File.Copy(Path.Combine(bin, "DieHardCollection.exe"), Path.Combine(launcher, "DieHardCollection.exe"));
                foreach (string tool in Directory.GetFiles(Path.Combine(bin, "tools")))
                    File.Copy(tool, Path.Combine(launcher, "tools", Path.GetFileName(tool)));
                string png = Path.Combine(c.Root, "shot.png");
                // The screenshot command must exit 0 and write a PNG of at least 1280 by 800.
                Assert.Equal(0, Launcher(launcher, "--screenshot \"" + png + "\" 3"));
                using (var image = new Bitmap(png)) Assert.True(image.Width >= 1280 && image.Height >= 800);

                byte[] raw = Images.Raw(Images.Iso("SLUS_001.19"));
                string image1 = c.Write("discs/game.bin", raw);
                c.Write("discs/game.cue", Images.Cue("game.bin"));
                // Playable gets the checksum of the bin written here. With it, import registers
                // discs/game.cue for dht, as the log lines below show.
                c.Playable("dht", Images.Crc(image1));
                string log = Path.Combine(c.Root, "import.log");
                Assert.Equal(0, Launcher(launcher, "--import \"" + log + "\""));
                string text = File.ReadAllText(log);
                Assert.Contains("game.cue: registered for Die Hard Trilogy (USA) (SLUS-00119)", text);
                Assert.Contains("dht: " + Path.Combine(c.Root, "discs", "game.cue"), text);
                // Editions with no matching image are listed as "no disc".
                Assert.Contains("alien-pal: no disc", text);
                // Nothing new the second time.
                Assert.Equal(1, Launcher(launcher, "--import \"" + log + "\""));
            }
        }

        static int Launcher(string folder, string args)
        {
            // Started without the shell, so ExitCode is the launcher's own. WaitForExit blocks
            // until the process ends.
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(folder, "DieHardCollection.exe"), args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
