/*
 * Finds disc images under a collection root, works out which supported game each one is by its
 * serial, verifies it, and saves a registration for that game so later lookups can find the disc.
 * Run is the driver. It creates the discs folder, unpacks archives, and gathers candidates,
 * writing cue sheets for split-track sets on the way. Each image is then identified through
 * DiscIdentity or Pbp, mapped to a game by DiscCatalog, checked against that game's known CRC or
 * boot executable hash in a staging folder, and saved with DiscRegistration. DiscImportForm runs
 * Run on a background thread and marshals log lines and progress back to the window with
 * BeginInvoke. It cancels the shared token when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DieHardCollection
{
    internal static class DiscImporter
    {
        // Disc data formats the launcher accepts.
        public static readonly string[] Extensions = { ".pbp", ".cue", ".chd", ".iso", ".img", ".bin", ".car" };
        /// <summary>
        /// Compared against lowercased extensions, so "GAME.ZIP" counts as a zip archive.
        /// </summary>
        public static readonly string[] ArchiveExtensions = { ".zip", ".7z" };

        /// <summary>
        /// Probes each relative folder from the application base directory in order and returns the
        /// first 7zr.exe found, or null. Each read repeats the probe, so ExtractArchives reads it
        /// once into a local.
        /// </summary>
        private static string SevenZip
        {
            get
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string d in new[] { "tools", "../tools", "../../tools", "../../launcher/tools" })
                {
                    string c = Path.GetFullPath(Path.Combine(baseDir, d, "7zr.exe"));
                    if (File.Exists(c)) return c;
                }
                return null;
            }
        }

        // Unpack any archives sitting in the discs folder. ZIP uses .NET; 7z needs the bundled 7zr.exe
        // because reading the whole-file .7z container from .NET has no built-in support.
        public static List<string> ExtractArchives(string root, Action<string> log, Action<double, string> progress)
        {
            List<string> made = new List<string>();
            string dir = DiscsFolder(root);
            if (!Directory.Exists(dir)) return made;

            // Only top-level files in discs are examined, so an archive inside an unpacked folder
            // is left packed.
            foreach (string archive in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(archive).ToLowerInvariant();
                if (Array.IndexOf(ArchiveExtensions, ext) < 0) continue;

                // The target folder is the archive name without its extension, so discs\Game.zip
                // unpacks to discs\Game. An existing folder of that name counts as already
                // unpacked, so a .zip and a .7z with the same base name yield one folder.
                string target = Path.Combine(dir, Path.GetFileNameWithoutExtension(archive));
                if (Directory.Exists(target)) continue;

                string name = Path.GetFileName(archive);
                progress(0, "Unpacking " + name);
                // Stage under a dot-prefixed name so a failed unpack cannot be mistaken for a disc set.
                string staging = Path.Combine(dir, ".archive-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(staging);
                    if (ext == ".zip")
                    {
                        ZipFile.ExtractToDirectory(archive, staging);
                    }
                    else
                    {
                        string sevenZip = SevenZip;
                        if (sevenZip == null)
                            throw new FileNotFoundException("7zr.exe is missing from launcher\\tools, so .7z archives cannot be unpacked. Extract it by hand into the discs folder.");

                        // 7-Zip switches: x extracts with full paths, -y answers yes to every
                        // prompt, -bd hides the progress indicator, and -o takes the output folder
                        // with no space after it.
                        ProcessStartInfo psi = new ProcessStartInfo(sevenZip, "x -y -bd \"-o" + staging + "\" \"" + archive + "\"");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        using (Process p = Process.Start(psi))
                        {
                            // Both streams are drained at once before waiting, so a full pipe
                            // cannot stall the child process.
                            var err = p.StandardError.ReadToEndAsync();
                            p.StandardOutput.ReadToEnd();
                            p.WaitForExit();
                            // err.Result waits for the stderr read started above, and its text
                            // goes into the exception message.
                            if (p.ExitCode != 0) throw new InvalidDataException("7zr exit " + p.ExitCode + ": " + err.Result.Trim());
                        }
                    }
                    // The folder gets its final name only after a complete unpack, so a disc set
                    // never appears half-written under the archive's name.
                    Directory.Move(staging, target);
                    log(name + ": unpacked to discs\\" + Path.GetFileName(target) + ".");
                    made.Add(target);
                }
                catch (Exception ex)
                {
                    log(name + ": could not unpack — " + ex.Message);
                    // Cleanup is best effort and its own errors are ignored, so one bad archive
                    // does not stop the others.
                    try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                }
            }
            return made;
        }

        // A directory of "Game (Track 01).bin" ... "Game (Track NN).bin" with no cue is
        // a complete disc set once a .cue is written for the files already there.
        // Track 1 is data, so it opens as MODE2/2352; the others follow as AUDIO
        // entries with a two-second pregap.
        public static string SynthesizeCue(string dir)
        {
            if (Directory.GetFiles(dir, "*.cue").Length > 0) return null;

            // Ordered map of track number -> file name, so gaps and duplicates are detectable.
            SortedDictionary<int, string> tracks = new SortedDictionary<int, string>();
            string baseName = null;
            foreach (string file in Directory.GetFiles(dir, "*.bin"))
            {
                // Group 1 is the title prefix and group 2 the track digits, so "Game (Track
                // 01).bin" gives "Game" and 1. "Track 1" and "Track 01" both map to 1, and the
                // later file in enumeration order replaces the earlier one.
                Match m = Regex.Match(Path.GetFileName(file), @"^(.*)\s*\(Track\s*(\d+)\)\.bin$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int n = int.Parse(m.Groups[2].Value);
                tracks[n] = Path.GetFileName(file);
                // The cue is named after the prefix of the first matching file enumerated.
                if (baseName == null) baseName = m.Groups[1].Value.Trim();
            }
            if (tracks.Count < 2 || !tracks.ContainsKey(1)) return null;

            // Every track from 1 up must be present; a hole means the set is incomplete.
            StringBuilder sb = new StringBuilder();
            int expected = 1;
            foreach (KeyValuePair<int, string> kv in tracks)
            {
                if (kv.Key != expected) return null;
                expected++;
                sb.Append("FILE \"" + kv.Value + "\" BINARY\n");
                if (kv.Key == 1)
                    sb.Append("  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
                else
                    sb.Append(string.Format("  TRACK {0:00} AUDIO\n    INDEX 00 00:00:00\n    INDEX 01 00:02:00\n", kv.Key));
            }

            string cuePath = Path.Combine(dir, baseName + ".cue");
            // UTF8Encoding(false) writes no byte-order mark, so the first line begins directly
            // with FILE.
            File.WriteAllText(cuePath, sb.ToString(), new UTF8Encoding(false));
            return cuePath;
        }

        public static string DiscsFolder(string root)
        {
            return Path.Combine(root, "discs");
        }

        /// <summary>
        /// Safe to call repeatedly. The README is written only when absent, so a user's edits to it
        /// survive.
        /// </summary>
        public static void EnsureDiscsFolder(string root)
        {
            string dir = DiscsFolder(root);
            Directory.CreateDirectory(dir);
            string note = Path.Combine(dir, "README.txt");
            if (!File.Exists(note))
                File.WriteAllText(note,
                    "Put your PlayStation disc images in this folder and start the launcher.\r\n" +
                    "\r\n" +
                    "Accepted: .cue with its .bin files, a bare .bin or .img, .iso, .chd, .car, a .pbp package, or a .zip/.7z holding one of those.\r\n" +
                    "A split-track set without a cue sheet is fine; the launcher writes one.\r\n" +
                    "Supported discs (the collection was recompiled from these exact releases):\r\n" +
                    "  Die Hard Trilogy                  SLUS-00119  (USA)\r\n" +
                    "  Die Hard Trilogy 2: Viva Las Vegas SLUS-01015  (USA)\r\n" +
                    "  Alien Trilogy                     SLUS-00007  (USA)\r\n" +
                    "\r\n" +
                    "  Die Hard Trilogy                  SLES-00445  (Europe / PAL)\r\n" +
                    "  Die Hard Trilogy 2: Viva Las Vegas SLES-02746  (Europe / PAL)\r\n" +
                    "  Alien Trilogy                     SLES-00101  (Europe / PAL)\r\n" +
                    "\r\n" +
                    "Images are used in place; nothing is copied except a .pbp, which is unpacked into the game's folder.\r\n" +
                    "A cooked 2048-byte .iso plays but has no CD audio; a .cue/.bin or .chd of the full disc keeps the music.\r\n" +
                    "To change a disc later, delete games\\<game>\\disc.ini and import again.\r\n",
                    Encoding.ASCII);
        }

        /// <summary>
        /// Returns the registered source when the registration still validates. Otherwise it falls
        /// back to disc\game.cue if all of its tracks are present, and otherwise returns null.
        /// NeedsImport treats null as "this game has no usable disc".
        /// </summary>
        public static string SourceFor(string gameDirectory)
        {
            DiscRegistration reg = DiscRegistration.Load(gameDirectory);
            if (reg != null && reg.StillValid()) return reg.Source;
            string fallback = Path.Combine(gameDirectory, "disc", "game.cue");
            return DiscFilesPresent(fallback)
                ? fallback
                : null;
        }

        /// <summary>
        /// Any non-cue file only has to exist and be non-empty. A cue needs at least one FILE line,
        /// and every file it names, resolved against the cue's own folder, must exist and be
        /// non-empty.
        /// </summary>
        public static bool DiscFilesPresent(string source)
        {
            // The path comes from the user or a possibly corrupt disc.ini.
            // Reject every malformed state explicitly instead of throwing from a probe.
            try
            {
                if (string.IsNullOrEmpty(source)) return false;
                FileInfo disc = new FileInfo(source);
                if (!disc.Exists || disc.Length == 0) return false;
                if (!string.Equals(Path.GetExtension(source), ".cue", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Multiline makes ^ and $ match per line. A line matches only as FILE, a quoted or
                // bare name, and a single type token, for example FILE "Game (Track 01).bin"
                // BINARY, which puts the name in group 1.
                MatchCollection references = Regex.Matches(File.ReadAllText(source),
                    @"^\s*FILE\s+(?:""([^""]+)""|(\S+))\s+\S+\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (references.Count == 0)
                    return false;
                foreach (Match reference in references)
                {
                    string referenced = reference.Groups[1].Success ? reference.Groups[1].Value : reference.Groups[2].Value;
                    // When the referenced name is already rooted, Path.Combine returns it
                    // unchanged, so absolute FILE paths are checked as written.
                    string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), referenced));
                    FileInfo track = new FileInfo(file);
                    if (!track.Exists || track.Length == 0) return false;
                }
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Run uses this to skip a game that already has a valid registration, so the first
        /// accepted image per game stays until its registration is removed.
        /// </summary>
        public static DiscRegistration Registered(string gameDirectory)
        {
            DiscRegistration reg = DiscRegistration.Load(gameDirectory);
            return reg != null && reg.StillValid() ? reg : null;
        }

        // Every image worth looking at. Folder next to the launcher counts as well as discs\,
        // because that is where most people already keep them.
        public static List<string> Candidates(string root)
        {
            List<string> all = new List<string>();
            List<string> dirs = new List<string> { DiscsFolder(root), root };
            if (Directory.Exists(DiscsFolder(root)))
                dirs.AddRange(Directory.GetDirectories(DiscsFolder(root)));

            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                // A split-track set without a cue sheet gets one before the scan.
                SynthesizeCue(dir);

                // A .bin behind a cue sheet is a track, and importing it alone hashes as a
                // different disc with no audio. Only bare, cue-less images are candidates.
                HashSet<string> referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string sheet in Directory.GetFiles(dir, "*.cue"))
                {
                    // FILE names are collected quoted or bare, as a cue sheet may give either.
                    foreach (Match m in Regex.Matches(File.ReadAllText(sheet), @"FILE\s+(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase))
                        referenced.Add(Path.GetFullPath(Path.Combine(dir, m.Groups[1].Value + m.Groups[2].Value)));
                }

                foreach (string file in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (Array.IndexOf(Extensions, ext) < 0) continue;
                    // Only .bin and .img are filtered this way; an .iso named by a cue is still
                    // listed on its own.
                    if ((ext == ".bin" || ext == ".img") && referenced.Contains(Path.GetFullPath(file))) continue;
                    all.Add(file);
                }
            }
            return all;
        }

        /// <summary>
        /// Returns true as soon as any requested game lacks a usable source. An empty id list
        /// returns false.
        /// </summary>
        public static bool NeedsImport(string root, string[] gameIds)
        {
            foreach (string id in gameIds)
                if (SourceFor(Path.Combine(root, "games", id)) == null) return true;
            return false;
        }

        /// <summary>
        /// Archives are unpacked before Candidates runs so their folders are scanned in the same
        /// pass. A failure on one image is logged and the loop moves on; only cancellation
        /// propagates to the caller.
        /// </summary>
        public static void Run(string root, string[] gameIds, Action<string> log, Action<double, string> progress, CancellationToken cancel)
        {
            EnsureDiscsFolder(root);
            ExtractArchives(root, log, progress);
            List<string> images = Candidates(root);
            if (images.Count == 0)
            {
                log("No disc images found in " + DiscsFolder(root) + " or the collection folder.");
                return;
            }
            log(images.Count + " image" + (images.Count == 1 ? "" : "s") + " found.");

            foreach (string image in images)
            {
                // Cancellation is checked before each image and again before any files are written
                // into the game folder.
                cancel.ThrowIfCancellationRequested();
                string name = Path.GetFileName(image);
                string ext = Path.GetExtension(image).ToLowerInvariant();
                try
                {
                    DiscIdentity probe = null;
                    string serial;
                    if (ext == ".pbp")
                    {
                        // A .pbp carries no CRC the launcher knows; Sony's header and a verified boot executable do.
                        progress(0, "Reading " + name);
                        serial = Pbp.ReadSerial(image);
                    }
                    else
                    {
                        progress(0, "Identifying " + name);
                        // This first pass only reads the serial from the image. The verifying pass
                        // with the expected serial and known CRC happens later, inside staging.
                        probe = DiscIdentity.Query(image, null, null, false);
                        serial = probe.Serial;
                        if (!probe.Opened) { log(name + ": not a readable disc image (" + probe.Detail + ")."); continue; }
                    }

                    // A null id leads to one of three messages: a known title from another region,
                    // no serial found at all, or an unknown serial.
                    string id = DiscCatalog.GameForSerial(serial);
                    if (id == null)
                    {
                        string other = DiscCatalog.OtherRegionTitle(serial);
                        log(name + ": " + (other != null
                            ? other + " (" + serial + ") — this edition is not supported by this recompilation."
                            : serial == "" ? "no PlayStation serial found; not a disc this collection knows."
                                           : serial + " is not a supported edition."));
                        continue;
                    }
                    if (Array.IndexOf(gameIds, id) < 0)
                    {
                        log(name + ": this edition is not included in the selected import.");
                        continue;
                    }

                    // A .pbp is skipped here because its tracks exist only after unpacking; for a
                    // cue this confirms every named track is present and non-empty.
                    if (ext != ".pbp" && !DiscFilesPresent(image))
                    {
                        log(name + ": missing or empty disc tracks. Restore the complete image before importing.");
                        continue;
                    }

                    string gameDir = Path.Combine(root, "games", id);
                    string title = DiscCatalog.TitleFor(id);
                    DiscRegistration existing = Registered(gameDir);
                    if (existing != null)
                    {
                        log(name + ": " + title + " already has a disc (" + Path.GetFileName(existing.Source) + "). Delete games\\" + id + "\\disc.ini to replace it.");
                        continue;
                    }

                    // Work in a staging folder, registered only once the image proves correct.
                    string staging = Path.Combine(gameDir, ".disc-import-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(staging);
                    try
                    {
                        string workingImage = image;
                        if (ext == ".pbp")
                        {
                            log(name + ": unpacking " + title + "…");
                            workingImage = Path.Combine(staging, "game.cue");
                            // The package is unpacked into staging as game.bin plus game.cue, and
                            // verification then runs on that cue.
                            Pbp.Unpack(image, Path.Combine(staging, "game.bin"), workingImage, progress, cancel);
                        }

                        // A wrong-region rip of the right title is rejected here, before the build trusts it.
                        progress(0, "Verifying " + name);
                        DiscIdentity identity = DiscIdentity.Query(workingImage, serial, DiscCatalog.KnownCrc(gameDir), true, staging);

                        // Redump-verified CRCs are excellent evidence, but some authentic PAL
                        // titles use low edge sectors with different padding bytes. Their boot
                        // executable SHA-256 is the authoritative proof of the matching disc.
                        string bootPath = identity.BootExe == "" ? null : Path.Combine(staging, Path.GetFileName(identity.BootExe));
                        // The boot executable is looked up in staging by the file name identity
                        // reports. An empty BootExe means no boot file is checked.
                        bool bootVerified = bootPath != null && File.Exists(bootPath) &&
                                            DiscCatalog.Sha256File(bootPath) == DiscCatalog.KnownExeSha256(id);
                        // Acceptance needs a readable image, a header, and a serial match, plus
                        // either a CRC match or a matching boot executable hash.
                        if (!identity.Opened || !identity.HasHeader || !identity.SerialMatches ||
                            (!identity.CrcMatches && !bootVerified))
                        {
                            log(name + ": not registered — disc or boot executable does not match the supported " + serial + " edition.");
                            // Leaving here still runs the finally block, so the staging folder is
                            // removed.
                            continue;
                        }

                        DiscRegistration reg = new DiscRegistration { Serial = serial, Source = Path.GetFullPath(workingImage), Kind = ext.TrimStart('.'), Crc = identity.Crc, Verified = true };
                        // A file whose size is a multiple of 2048 but not of 2352 counts as
                        // cooked. For example, 2,048,000 bytes / 2352 ≈ 870.7, so it is cooked.
                        // Sizes that are multiples of both (multiples of 301,056) count as raw.
                        bool isoAudioless = (ext == ".iso" || ext == ".bin" || ext == ".img") && identity.FileSize % 2352 != 0 && identity.FileSize % 2048 == 0;
                        reg.Note = identity.CrcMatches ? "Matches the reference dump" : "Boot executable verified; other disc content differs from the reference dump";
                        if (isoAudioless) reg.Note += "; cooked image has no CD audio";
                        else if (identity.TrackCount == 1 && !id.StartsWith("dht2")) reg.Note += "; CD audio tracks are missing";

                        cancel.ThrowIfCancellationRequested();

                        string discDir = Path.Combine(gameDir, "disc");
                        Directory.CreateDirectory(discDir);
                        // The verified boot executable is copied into disc, replacing any earlier
                        // copy of the same name.
                        if (bootPath != null && File.Exists(bootPath))
                            File.Copy(bootPath, Path.Combine(discDir, Path.GetFileName(bootPath)), true);

                        if (ext == ".pbp")
                        {
                            // The shards point at their .bin names, so the folder moves whole.
                            string final = Path.Combine(discDir, "import-" + Guid.NewGuid().ToString("N"));
                            // The whole staging folder becomes disc\import-GUID, and clearing
                            // staging keeps the finally block from deleting it. Other image types
                            // stay where the user put them.
                            Directory.Move(staging, final);
                            staging = null;
                            reg.Source = Path.Combine(final, "game.cue");
                        }

                        // Size and timestamp are read from the final source path, so for a .pbp
                        // they describe the moved cue.
                        FileInfo source = new FileInfo(reg.Source);
                        reg.Size = source.Length;
                        reg.ModifiedTicks = source.LastWriteTimeUtc.Ticks;
                        reg.Save(gameDir);
                        log(name + ": registered for " + title + " (" + serial + "). " + reg.Note + ".");
                    }
                    finally
                    {
                        if (staging != null && Directory.Exists(staging)) Directory.Delete(staging, true);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    log(name + ": failed — " + ex.Message);
                }
            }
            // Reached only when the loop finishes; an empty scan and a cancellation both leave
            // before it.
            progress(1, "Done");
        }
    }

    // Point the launcher at a folder of disc images and wait.
    internal sealed class DiscImportForm : Form
    {
        private readonly string root;
        private readonly string[] gameIds;
        private readonly ListBox log = new ListBox();
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly FlatButton close;
        private readonly FlatButton open;
        private readonly FlatButton rescan;
        /// <summary>
        /// One token source serves the form's whole life and is cancelled by the close button and
        /// by closing the window.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Start checks this thread's IsAlive so two imports never run at once.
        /// </summary>
        private Thread worker;

        public DiscImportForm(string root, string[] gameIds)
        {
            this.root = root;
            this.gameIds = gameIds;
            this.Text = "PSX Trilogy Recomp — Disc import";
            this.BackColor = Theme.Bg;
            this.ForeColor = Theme.Text;
            this.Font = Theme.Font(10, FontStyle.Regular);
            this.ClientSize = new Size(760, 460);
            this.MinimumSize = new Size(600, 360);
            this.StartPosition = FormStartPosition.CenterParent;

            Label title = new Label { Text = "DISC IMPORT", ForeColor = Theme.Text, Font = Theme.Font(20, FontStyle.Bold), Location = new Point(24, 18), AutoSize = true };
            Label intro = new Label
            {
                Text = "Drop .cue/.bin, .chd, .iso, .img or .pbp images into the discs folder. Images are used where they are; packages are unpacked.",
                ForeColor = Theme.Muted, Font = Theme.Font(9, FontStyle.Regular), Location = new Point(26, 58), AutoSize = false, Size = new Size(700, 34)
            };
            status.ForeColor = Theme.Muted;
            status.Font = Theme.Font(9, FontStyle.Bold);
            status.Location = new Point(26, 98);
            status.AutoSize = false;
            status.Size = new Size(700, 20);

            bar.Location = new Point(26, 122);
            bar.Size = new Size(708, 10);
            bar.Style = ProgressBarStyle.Continuous;
            // A 0..1000 range gives progress in tenths of a percent; Progress scales and clamps
            // into it.
            bar.Maximum = 1000;

            log.Location = new Point(26, 144);
            log.Size = new Size(708, 240);
            log.BackColor = Theme.Panel;
            log.ForeColor = Theme.Text;
            log.BorderStyle = BorderStyle.None;
            log.Font = Theme.Font(9.5f, FontStyle.Regular);
            log.HorizontalScrollbar = true;
            log.IntegralHeight = false;

            open = new FlatButton("OPEN DISCS FOLDER", false) { Size = new Size(190, 40) };
            rescan = new FlatButton("IMPORT AGAIN", false) { Size = new Size(150, 40) };
            close = new FlatButton("CLOSE", true) { Size = new Size(130, 40), DialogResult = DialogResult.OK };

            // The folder is created first so explorer always has a folder to open.
            open.Click += delegate { DiscImporter.EnsureDiscsFolder(root); System.Diagnostics.Process.Start("explorer.exe", DiscImporter.DiscsFolder(root)); };
            rescan.Click += delegate { Start(); };
            close.Click += delegate { cancel.Cancel(); Close(); };

            Controls.AddRange(new Control[] { title, intro, status, bar, log, open, rescan, close });

            // Layout tracks the client area with 26-pixel side margins, 52 in total. The log sits
            // below 144 pixels of header and above a 76-pixel button strip. At the initial 760x460
            // this reproduces the 708x240 log set above.
            Resize += delegate
            {
                bar.Width = ClientSize.Width - 52;
                log.Size = new Size(ClientSize.Width - 52, ClientSize.Height - 144 - 76);
                open.Location = new Point(26, ClientSize.Height - 56);
                rescan.Location = new Point(open.Right + 10, ClientSize.Height - 56);
                close.Location = new Point(ClientSize.Width - close.Width - 26, ClientSize.Height - 56);
            };
            // Applies the layout once at construction, before any real resize event.
            OnResize(EventArgs.Empty);

            // Starting on Shown means the window handle exists before the worker's first
            // BeginInvoke.
            Shown += delegate { Start(); };
            // A scan can be writing its shard; never block the window behind it.
            FormClosing += delegate { cancel.Cancel(); };
        }

        private void Start()
        {
            // A click while an import is running is ignored.
            if (worker != null && worker.IsAlive) return;
            rescan.Enabled = false;
            log.Items.Clear();
            bar.Value = 0;
            status.Text = "Scanning…";
            // Run executes off the UI thread, so every Log and Progress call reaches the controls
            // only through BeginInvoke.
            worker = new Thread(delegate ()
            {
                try
                {
                    DiscImporter.Run(root, gameIds, Log, Progress, cancel.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log("Import failed: " + ex.Message); }
                finally
                {
                    try
                    {
                        // BeginInvoke throws once the window is gone, and that exception is
                        // swallowed so a late finish after closing stays silent.
                        this.BeginInvoke((Action)delegate { rescan.Enabled = true; status.Text = "Finished. Close this window to return to the launcher."; });
                    }
                    catch { }
                }
            });
            // A background thread does not keep the process alive after the window and launcher
            // exit.
            worker.IsBackground = true;
            worker.Start();
        }

        private void Log(string line)
        {
            try
            {
                // Setting TopIndex scrolls the list so the newest line stays visible.
                this.BeginInvoke((Action)delegate { log.Items.Add(line); log.TopIndex = log.Items.Count - 1; });
            }
            catch { }
        }

        private void Progress(double f, string label)
        {
            try
            {
                // Example: f = 0.4567 gives 456, and f = 1.2 is clamped to 1000.
                this.BeginInvoke((Action)delegate { bar.Value = Math.Max(0, Math.Min(1000, (int)(f * 1000))); status.Text = label; });
            }
            catch { }
        }
    }
}
