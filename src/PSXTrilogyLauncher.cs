/*
 * Starts a launcher that can do one of three things: import discs headlessly and write a log,
 * render the main form once into an image file, or run that form interactively. In import mode,
 * the exit code depends on whether any log line reported a registration. FeedbackSettings reads an
 * optional ini file under the launcher folder and turns a Game into a prefilled issue link. Game
 * holds catalog metadata, and a PAL entry is derived from an existing one. RuntimeRunner starts an
 * external executable, merges its stdout and stderr into a timestamped log, and returns the exit
 * code with the log path.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;

namespace DieHardCollection
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 1 && args[0] == "--import")
            {
                // TrimEnd strips the trailing separator so GetParent goes up one level instead of
                // returning the same folder; for example, C:\Collection\launcher\ gives
                // C:\Collection.
                string root = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
                // A second argument overrides the log path; otherwise the log goes to
                // logs/disc-import-<timestamp>.log under the root.
                string log = args.Length >= 2 ? args[1] : Path.Combine(root, "logs", "disc-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                int registered = 0;
                // UTF8Encoding(true) writes a byte order mark at the start of the log.
                using (StreamWriter writer = new StreamWriter(log, false, new UTF8Encoding(true)))
                {
                    writer.AutoFlush = true;
                    try
                    {
                        // The progress callback is ignored; only log lines matter here. Each line
                        // containing ": registered for " is counted, and an exception is written
                        // to the log instead of escaping, so the per-game summary below still
                        // runs.
                        DiscImporter.Run(root, DiscCatalog.GameIds,
                            line => { writer.WriteLine(line); if (line.Contains(": registered for ")) registered++; },
                            (fraction, status) => { },
                            CancellationToken.None);
                    }
                    catch (Exception ex) { writer.WriteLine("Import failed: " + ex.Message); }
                    // Each catalog id gets one summary line naming the disc source that SourceFor
                    // reports under games/<id>, or "no disc" when it returns null.
                    foreach (string id in DiscCatalog.GameIds)
                    {
                        string disc = DiscImporter.SourceFor(Path.Combine(root, "games", id));
                        writer.WriteLine(id + ": " + (disc == null ? "no disc" : disc));
                    }
                }
                // Success means at least one registration line was seen; a failed import, or one
                // that registered nothing, exits with 1.
                Environment.ExitCode = registered > 0 ? 0 : 1;
                return;
            }
            using (CollectionForm form = new CollectionForm())
            {
                // In screenshot mode, args[1] is the output path and an optional numeric args[2]
                // is passed to SelectForScreenshot; a non-numeric value is ignored. DoEvents lets
                // the shown form handle pending messages before it is drawn, and Main returns
                // without entering a message loop.
                if (args.Length >= 2 && args[0] == "--screenshot")
                {
                    int selected;
                    if (args.Length >= 3 && int.TryParse(args[2], out selected)) form.SelectForScreenshot(selected);
                    form.Show();
                    Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                        bitmap.Save(args[1]);
                    }
                    return;
                }
                Application.Run(form);
            }
        }
    }

    /// <summary>
    /// Any field keeps its default when the file is missing, unreadable or invalid for that key.
    /// </summary>
    sealed class FeedbackSettings
    {
        // Empty disables the in-game report action.
        public string Repository = "";
        public string Version = "development";

        public static FeedbackSettings Load(string root)
        {
            FeedbackSettings settings = new FeedbackSettings();
            string path = Path.Combine(root, "launcher", "feedback.ini");
            try
            {
                if (File.Exists(path))
                {
                    // Lines are key=value pairs. A line starting with ';' after leading whitespace
                    // is skipped, as is any line with no '='. The split happens at the first '=',
                    // keys match exactly and case-sensitively, and a later line overrides an
                    // earlier one.
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.TrimStart();
                        if (line.StartsWith(";"))
                        {
                            continue;
                        }
                        int separator = raw.IndexOf('=');
                        if (separator < 0)
                        {
                            continue;
                        }
                        string key = raw.Substring(0, separator).Trim();
                        string value = raw.Substring(separator + 1).Trim();
                        if (key == "repository")
                        {
                            // An invalid repository value resets Repository to empty, which
                            // disables reporting even if an earlier line set a valid one.
                            settings.Repository = NormalizeRepository(value);
                        }
                        // A version must start with a letter or digit and be at most 64 characters
                        // of letters, digits, '.', '_' or '-'; otherwise the previous value stays.
                        if (key == "version" && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
                        {
                            settings.Version = value;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The launcher remains usable if the optional metadata is unreadable.
            }
            catch (UnauthorizedAccessException)
            {
            }
            return settings;
        }

        public static string NormalizeRepository(string value)
        {
            Match match = Regex.Match(value ?? "",
                @"^(?:https://github\.com/)?([A-Za-z0-9][A-Za-z0-9-]{0,38})/([A-Za-z0-9_.-]{1,100})/?\z",
                RegexOptions.IgnoreCase);
            // "." and ".." fit the name character class, so they are rejected explicitly.
            if (!match.Success || match.Groups[2].Value == "." || match.Groups[2].Value == "..")
            {
                return "";
            }
            return match.Groups[1].Value + "/" + match.Groups[2].Value;
        }

        /// <summary>
        /// Returns null when reporting is disabled. The title looks like "[Feedback] &lt;Title&gt;
        /// &lt;Subtitle&gt; (NTSC-U · USA)". Both title and body pass through EscapeDataString, so
        /// spaces, newlines, '#', '&amp;' and the middle dot survive in the query string.
        /// </summary>
        public string IssueUrl(Game game)
        {
            if (Repository == "")
            {
                return null;
            }
            string title = "[Feedback] " + game.Title + " " + game.Subtitle + " (" + game.Region + ")";
            string body =
                "## Game and build\n" +
                "- PSX Trilogy Recomp: " + Version + "\n" +
                "- Game: " + game.Title + " " + game.Subtitle + "\n" +
                "- Edition: " + game.Region + "\n" +
                "- Disc serial: " + game.Serial + "\n\n" +
                "## What worked, or what went wrong?\n\n" +
                "Describe your experience here. Bug reports, suggestions and successful play reports all help.\n\n" +
                "## How can we reproduce it?\n\n" +
                "Include the level or mode, what you did, and what you expected.\n\n" +
                "## Controls and setup\n\n" +
                "Keyboard/mouse or controller? How did aiming, movement and the controls feel? " +
                "Include Windows version and any changed settings.\n\n" +
                "## Screenshots or logs (optional)\n\n" +
                "Attach relevant files here after reviewing them for personal information.\n";
            return "https://github.com/" + Repository + "/issues/new?template=feedback.md&title=" +
                Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(body);
        }
    }

    sealed class Game
    {
        public string Id;
        public string Title;
        public string Subtitle;
        public string Year;
        public string Developer;
        public string Publisher;
        public string Serial;
        public string Tagline;
        public string Modes;
        public string Blurb;
        public Color Accent;

        public Game(string id, string title, string subtitle, string year, string developer, string publisher, string serial,
            string tagline, string modes, string blurb, Color accent)
        {
            Id = id; Title = title; Subtitle = subtitle; Year = year; Developer = developer; Publisher = publisher; Serial = serial;
            Tagline = tagline; Modes = modes; Blurb = blurb; Accent = accent;
        }
        /// <summary>
        /// Copies every field but Serial, which it replaces, and appends "-pal" to Id; Region is
        /// derived from that suffix, so any other id reports NTSC-U.
        /// </summary>
        public Game Pal(string serial) { return new Game(Id + "-pal", Title, Subtitle, Year, Developer, Publisher, serial, Tagline, Modes, Blurb, Accent); }
        public string Region { get { return Id.EndsWith("-pal") ? "PAL · EUROPE" : "NTSC-U · USA"; } }
    }

    sealed class RuntimeResult
    {
        public int ExitCode;
        public string LogPath;
    }

    static class RuntimeRunner
    {
        public static async Task<RuntimeResult> Run(string exe, string args, string gameDirectory)
        {
            string logDir = Path.Combine(gameDirectory, "logs");
            Directory.CreateDirectory(logDir);
            // Milliseconds in the file name keep runs within the same second apart, and each
            // writer creates a new file rather than appending.
            string logPath = Path.Combine(logDir, "launcher-runtime-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
            using (StreamWriter log = new StreamWriter(logPath, false))
            using (Process process = new Process())
            {
                log.AutoFlush = true;
                log.WriteLine("Runtime: " + exe);
                log.WriteLine("Arguments: " + args);
                log.WriteLine("Working directory: " + gameDirectory);

                ProcessStartInfo info = new ProcessStartInfo(exe, args);
                info.WorkingDirectory = gameDirectory;
                // Shell execution must be off for stream redirection and a custom environment to
                // work; CreateNoWindow hides the child's console.
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;

                // The source build is dynamically linked against the MSYS2 UCRT runtime.
                string msysBin = @"C:\msys64\ucrt64\bin";
                // When the folder exists, it is prepended to PATH only in the child's start
                // environment, not the launcher's own.
                if (Directory.Exists(msysBin))
                {
                    StringDictionary environment;
                    try { environment = info.EnvironmentVariables; }
                    catch (ArgumentException)
                    {
                        environment = info.EnvironmentVariables;
                        environment.Clear();
                        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                            environment[(string)entry.Key] = (string)entry.Value;
                    }
                    environment["PATH"] = msysBin + Path.PathSeparator + environment["PATH"];
                }
                process.StartInfo = info;
                try
                {
                    if (!process.Start())
                    {
                        throw new InvalidOperationException("The runtime process could not be started.");
                    }
                    // Reading both pipes at once keeps the child from stalling on a full buffer.
                    // WaitForExit runs on a pool task so awaiting does not block the calling
                    // thread.
                    Task stdout = Capture(process.StandardOutput, log, "stdout");
                    Task stderr = Capture(process.StandardError, log, "stderr");
                    Task wait = Task.Run(new Action(process.WaitForExit));
                    await Task.WhenAll(stdout, stderr, wait).ConfigureAwait(false);

                    // ExitCode is read only after both streams are drained and the process has
                    // exited.
                    log.WriteLine("Exit code: " + process.ExitCode);
                    return new RuntimeResult { ExitCode = process.ExitCode, LogPath = logPath };
                }
                catch (Exception ex)
                {
                    // Any failure, including a start failure, is logged and rethrown with the log
                    // path appended, and the original exception is kept as the inner exception.
                    log.WriteLine("Launcher error: " + ex.Message);
                    throw new InvalidOperationException(ex.Message + "\n\nRuntime log:\n" + logPath, ex);
                }
            }
        }

        /// <summary>
        /// Copies lines until ReadLineAsync returns null at end of stream, prefixing each with its
        /// stream name. The lock is needed because the stdout and stderr tasks write to the same
        /// StreamWriter.
        /// </summary>
        private static async Task Capture(StreamReader reader, StreamWriter log, string stream)
        {
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                lock (log)
                {
                    log.WriteLine("[" + stream + "] " + line);
                }
            }
        }
    }
}
