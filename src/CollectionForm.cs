/*
 * Runs the main launcher window: a left rail lists six editions (three games, each followed by a
 * second edition built with `Pal`), and the content area shows the selected edition's cover,
 * details, status chip and action buttons. Selection is shared state: `SelectGame` changes the
 * selected index, then `ApplyAccent`, `LayoutControls` and `RefreshStatus` restyle, reposition and
 * re-check the selected edition against the filesystem. `RefreshStatus` decides which buttons are
 * enabled and what status text `OnPaint` draws. `Launch` runs the runtime asynchronously, and the
 * `runtimeRunning` flag blocks a second launch, the options dialog and the import dialog until the
 * runtime exits. All drawing is custom and done in `OnPaint`, helped by `DrawRow`, `Chip` and
 * `DrawCover`.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace DieHardCollection
{
    internal sealed class CollectionForm : Form
    {
        /// <summary>
        /// Width in pixels of the left rail. Hit-testing, hover invalidation and every content-area
        /// X position are measured from it.
        /// </summary>
        private const int Rail = 340;
        private readonly string root;
        private readonly Game[] games;
        /// <summary>
        /// Parallel to `games`: a loaded copy of each edition's cover, or null when none could be
        /// loaded. The form owns these bitmaps and disposes them.
        /// </summary>
        private readonly Image[] covers;
        /// <summary>
        /// Parallel to `games`: whether `DiscImporter` found a disc source for that edition. It is
        /// recomputed for all editions on every `RefreshStatus`.
        /// </summary>
        private readonly bool[] available;
        /// <summary>
        /// Index into `games`. It starts at 0 and is changed only through `SelectGame`, which keeps
        /// the accent, layout and status in step with it.
        /// </summary>
        private int selected;
        /// <summary>
        /// Rail row under the mouse, or -1 when there is none. It only affects the background
        /// `DrawRow` paints.
        /// </summary>
        private int hoverRow;
        private readonly FlatButton play, options, files, docs, discs, refresh, wiki, feedback;
        private FeedbackSettings feedbackSettings;
        private readonly ToolTip tips;
        private string status;
        private Color statusColor;
        /// <summary>
        /// Hit-test rectangles for the rail rows, one per edition, filled by `LayoutControls` and
        /// read by `RowAt` and `DrawRow`.
        /// </summary>
        private Rectangle[] rows;
        /// <summary>
        /// True while `Launch` awaits the runtime. It makes `RefreshStatus` keep the RUNNING text
        /// and blocks `Launch`, `OpenOptions` and `OpenImport`.
        /// </summary>
        private bool runtimeRunning;

        /// <summary>
        /// Uses the parent of the executable's folder as the collection root. The trailing
        /// separator is trimmed first because `Directory.GetParent` on a path ending in a separator
        /// returns that same directory rather than its parent.
        /// </summary>
        public CollectionForm()
            : this(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName, true)
        {
        }

        /// <summary>
        /// `autoImport` controls only whether the import dialog may open by itself when the form is
        /// first shown. The other constructor passes true.
        /// </summary>
        internal CollectionForm(string collectionRoot, bool autoImport)
        {
            root = collectionRoot;
            games = new Game[]
            {
                new Game("dht", "DIE HARD", "TRILOGY", "1996", "Probe Entertainment", "Fox Interactive", "SLUS-00119",
                    "One cop. Three ways to save the day.", "Die Hard · third-person action   /   Die Harder · rail shooter   /   With a Vengeance · driving",
                    "Built by Probe Entertainment in Croydon between 1994 and 1996 for Fox Interactive: a third-person shooter through Nakatomi Plaza, a rail shooter across Dulles Airport and a race against bombs through New York, all on one disc. Later reissued as a Greatest Hits title.",
                    Color.FromArgb(227, 30, 36)),
                new Game("dht2", "DIE HARD", "TRILOGY 2", "2000", "n-Space", "Fox Interactive", "SLUS-01015",
                    "The odds are bad. His attitude is worse.", "Third-person action   /   Shooting gallery   /   Driving   /   Movie mode strings all three into one story",
                    "An original Las Vegas story made by Orlando studio n-Space on the engine from its Duke Nukem: Time to Kill. Movie mode interleaves third-person, light-gun and driving levels into one campaign; Arcade mode plays each style on its own. Released on PlayStation in February 2000, then on Windows.",
                    Color.FromArgb(238, 150, 32)),
                new Game("alien", "ALIEN", "TRILOGY", "1996", "Probe Entertainment", "Acclaim Entertainment", "SLUS-00007",
                    "Three nightmares. One way out.", "First-person shooter   /   Levels drawn from Alien, Aliens and Alien³   /   Mouse look in this build",
                    "Probe Entertainment's first-person shooter for Acclaim, released in February 1996, sends Ripley through levels drawn from the first three films. It debuted Acclaim's motion-capture technology and was named EGM's shooter of the year; a Sega 32X version was announced but never made.",
                    Color.FromArgb(76, 206, 122))
            };
            // Rebuilds the array so that the three base editions take indexes 0 to 2 and their
            // `Pal` editions take 3 to 5. The number keys, the wrap-around arrows and the rail
            // order all depend on this order.
            games = new Game[]
            {
                games[0], games[1], games[2],
                games[0].Pal("SLES-00445"),
                games[1].Pal("SLES-02746"),
                games[2].Pal("SLES-00101")
            };
            covers = new Image[games.Length];
            available = new bool[games.Length];
            hoverRow = -1;
            tips = new ToolTip();
            status = "";
            statusColor = Color.Empty;
            // One row rectangle per edition. The rectangles stay empty until `LayoutControls` runs
            // later in this constructor.
            rows = new Rectangle[games.Length];

            Text = "PSX Trilogy Recomp";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // Double buffering avoids flicker, because `OnPaint` redraws the whole client area,
            // cover wash included.
            DoubleBuffered = true;
            // `KeyPreview` lets the form's `KeyDown` handler see number, Enter, F5 and O keys even
            // when a button has focus.
            KeyPreview = true;
            Font = Theme.Font(10f, FontStyle.Regular);

            for (int i = 0; i < games.Length; i++)
            {
                // Looks first for a cover in the edition's own package folder.
                string cp = Path.Combine(root, "games", games[i].Id, "package", "cover.png");
                // If the Id contains "-pal", the fallback looks in the folder with that text
                // removed, so a second edition can share its base game's cover. For other Ids the
                // same path is simply checked again.
                if (!File.Exists(cp)) cp = Path.Combine(root, "games", games[i].Id.Replace("-pal", ""), "package", "cover.png");
                try
                {
                    // `Image.FromFile` keeps the file locked while the image lives. Copying it
                    // into a new `Bitmap` and disposing the source releases the file. Any load
                    // error leaves that edition with no cover.
                    if (File.Exists(cp))
                        using (Image src = Image.FromFile(cp)) covers[i] = new Bitmap(src);
                }
                catch { covers[i] = null; }
            }

            play = new FlatButton("PLAY", true) { Size = new Size(250, 56) };
            play.Font = Theme.Font(12f, FontStyle.Bold);
            options = new FlatButton("OPTIONS", false) { Size = new Size(140, 44) };
            files = new FlatButton("GAME FILES", false) { Size = new Size(110, 44) };
            docs = new FlatButton("DOCS", false) { Size = new Size(80, 44) };
            discs = new FlatButton("DISCS", false) { Size = new Size(80, 44) };
            refresh = new FlatButton("REFRESH", false) { Size = new Size(90, 44) };
            wiki = new FlatButton("WIKI", false) { Size = new Size(78, 26) };
            feedback = new FlatButton("GIVE FEEDBACK", true)
            {
                Size = new Size(174, 40),
                AccessibleName = "Give feedback on GitHub",
                AccessibleDescription = "Open a prefilled issue for this edition in your default browser."
            };
            feedback.Click += (s, e) => OpenFeedback();
            // Opens the wiki only if its index page exists. `RefreshStatus` also disables the
            // button when the page is missing.
            wiki.Click += (s, e) =>
            {
                string wp = Path.Combine(root, "wiki", "index.html");
                if (File.Exists(wp))
                    Process.Start(new ProcessStartInfo(wp) { UseShellExecute = true });
            };
            tips.SetToolTip(wiki, "Browse the collection research wiki: games, studios, controls and disc editions.");
            foreach (FlatButton b in new[] { play, options, files, docs, discs, refresh, wiki, feedback }) Controls.Add(b);
            discs.Click += (s, e) => OpenImport();
            play.Click += (s, e) => Launch();
            // Creates the game folder before opening it in Explorer, so the button works even
            // before anything has been imported.
            files.Click += (s, e) => { string g = GameDirectory(); Directory.CreateDirectory(g); Process.Start("explorer.exe", g); };
            refresh.Click += (s, e) => RefreshStatus();
            docs.Click += (s, e) => { string p = DocsPath(); if (File.Exists(p)) Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); };
            options.Click += (s, e) => OpenOptions();
            tips.SetToolTip(files, "Open the selected game's folder: build, disc, saves and runtime settings.");
            tips.SetToolTip(docs, "Open the game's documentation.");
            tips.SetToolTip(discs, "Import disc images from the discs folder (.cue/.bin, .chd, .iso, .img, .pbp).");
            tips.SetToolTip(refresh, "Re-check the runtime, disc and configuration files (F5).");

            Resize += (s, e) => LayoutControls();

            MouseMove += (s, e) =>
            {
                int r = RowAt(e.Location);
                // Repaints only the rail strip, and only when the hovered row actually changes, so
                // ordinary mouse movement does not redraw the whole window.
                if (r != hoverRow) { hoverRow = r; Cursor = r >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(new Rectangle(0, 0, Rail, ClientSize.Height)); }
            };
            MouseLeave += (s, e) => { if (hoverRow != -1) { hoverRow = -1; Invalidate(new Rectangle(0, 0, Rail, ClientSize.Height)); } };
            // Selection happens on mouse down, so the first click of a double-click has already
            // selected the row. `MouseDoubleClick` then launches only if the row under the pointer
            // is the selected one.
            MouseDown += (s, e) => { int r = RowAt(e.Location); if (r >= 0) SelectGame(r); };
            MouseDoubleClick += (s, e) => { if (RowAt(e.Location) == selected) Launch(); };

            KeyDown += (s, e) =>
            {
                // Keys 1 to 6 map straight to indexes 0 to 5 in the rebuilt `games` order.
                if (e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1) SelectGame(0);
                if (e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2) SelectGame(1);
                if (e.KeyCode == Keys.D3 || e.KeyCode == Keys.NumPad3) SelectGame(2);
                if (e.KeyCode == Keys.D4 || e.KeyCode == Keys.NumPad4) SelectGame(3);
                if (e.KeyCode == Keys.D5 || e.KeyCode == Keys.NumPad5) SelectGame(4);
                if (e.KeyCode == Keys.D6 || e.KeyCode == Keys.NumPad6) SelectGame(5);
                // Enter is marked handled so the focused button is not also clicked.
                if (e.KeyCode == Keys.Return) { Launch(); e.Handled = true; }
                if (e.KeyCode == Keys.F5) RefreshStatus();
                // Checks `options.Enabled` so the shortcut follows the button's state.
                // `OpenOptions` also refuses to open while the runtime runs.
                if (e.KeyCode == Keys.O && options.Enabled) OpenOptions();
            };
            // Re-checks the filesystem whenever the window regains focus, so files built or copied
            // in another program show up without pressing F5.
            Activated += (s, e) => RefreshStatus();

            // The accent is set before layout and the status check, so the first paint already
            // uses the selected edition's color.
            ApplyAccent();
            LayoutControls();
            RefreshStatus();
            Shown += delegate
            {
                // Offers the import dialog on first show only when an edition still needs a disc
                // and the discs folder holds at least one candidate. Otherwise the user can start
                // it later with DISCS.
                if (autoImport && DiscImporter.NeedsImport(root, GameIds()))
                {
                    DiscImporter.EnsureDiscsFolder(root);
                    if (DiscImporter.Candidates(root).Count > 0) OpenImport();
                }
            };
        }

        public void SelectForScreenshot(int index)
        {
            // Out-of-range indexes are ignored rather than throwing.
            if (index >= 0 && index < games.Length) SelectGame(index);
        }

        private void ApplyAccent()
        {
            // `Theme.Accent` is static, so this changes the accent for everything that reads it,
            // not only this form. Child controls are invalidated so the buttons repaint in the new
            // color.
            Theme.Accent = games[selected].Accent;
            foreach (Control c in Controls) c.Invalidate();
        }

        private int RowAt(Point p)
        {
            // Returns the first row containing the point, or -1. Before `LayoutControls` runs,
            // every rectangle is empty, so nothing matches.
            for (int i = 0; i < rows.Length; i++) if (rows[i].Contains(p)) return i;
            return -1;
        }

        private Rectangle CoverRect
        {
            get
            {
                // The cover width is kept between 180 and 348 pixels, using whatever is left after
                // the rail and about 560 pixels of text column. At 1280×800: 1280-340-560=380, so
                // maxWidth is 348, the height is min(400, 470)=400 and the width is 347. At the
                // 1100×720 minimum, maxWidth is 200, the height is 230 and the width is 199.
                int maxWidth = Math.Min(348, Math.Max(180, ClientSize.Width - Rail - 560));
                // The 199:229 ratio keeps the cover's proportions, and the height is also capped
                // so the cover leaves 330 pixels of window height free.
                int height = Math.Min((int)(maxWidth * 229.0 / 199.0), ClientSize.Height - 330);
                int width = (int)(height * 199.0 / 229.0);
                return new Rectangle(Rail + 32, 96, width, height);
            }
        }

        private Rectangle FeedbackRect
        {
            // Sits 124 pixels above the bottom, but never higher than 16 pixels below the GAME
            // FILES row. It reads `files.Bottom`, so `files` must already be placed when this
            // runs.
            get { return new Rectangle(Rail + 32, Math.Max(files.Bottom + 16, ClientSize.Height - 124), ClientSize.Width - Rail - 64, 76); }
        }

        private void LayoutControls()
        {
            // Six rows 80 pixels apart, starting at y=124. The last row ends at y=600, which is
            // above the 720 minimum height.
            for (int i = 0; i < rows.Length; i++) rows[i] = new Rectangle(16, 124 + i * 80, 308, 76);
            wiki.Location = new Point(238, 94);
            Rectangle cr = CoverRect;
            int rx = cr.Right + 32;
            // PLAY is aligned to the bottom of the cover but never sits higher than y=496 minus
            // its height. At 1280×800 the cover ends at 496, so y=440 and the second button row
            // starts at 512.
            int y = Math.Max(cr.Bottom, 496) - play.Height;
            play.Location = new Point(rx, y);
            options.Location = new Point(rx + play.Width + 12, y + 6);
            int band = y + play.Height + 16;
            files.Location = new Point(rx, band);
            docs.Location = new Point(rx + files.Width + 8, band);
            discs.Location = new Point(docs.Right + 8, band);
            refresh.Location = new Point(discs.Right + 8, band);
            // This is read only after `files` has moved, because `FeedbackRect` depends on
            // `files.Bottom`. At 1280×800 it gives a rectangle at (372, 676, 876×76), and the
            // feedback button lands at (1056, 694).
            Rectangle fr = FeedbackRect;
            feedback.Location = new Point(fr.Right - feedback.Width - 18, fr.Y + 18); // top-right, out of the way of the tagline
            Invalidate();
        }

        private void SelectGame(int index)
        {
            selected = index;
            // The order matters: the accent first, then layout, which depends on the cover
            // rectangle, then the status for the new edition.
            ApplyAccent();
            LayoutControls();
            RefreshStatus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Left || keyData == Keys.Up)
            {
                // Adding `games.Length` before the modulo keeps the result non-negative, so Left
                // from index 0 gives (0+6-1)%6=5 and wraps to the last edition.
                SelectGame((selected + games.Length - 1) % games.Length);
                // Returning true stops the arrow keys from also moving focus between buttons.
                return true;
            }
            if (keyData == Keys.Right || keyData == Keys.Down)
            {
                SelectGame((selected + 1) % games.Length);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private string GameDirectory()
        {
            return Path.Combine(root, "games", games[selected].Id);
        }

        private string DocsPath()
        {
            return Path.Combine(GameDirectory(), "docs", "index.html");
        }

        private string RuntimePath()
        {
            string g = GameDirectory();
            // Probes four build layouts in this order and returns the first executable that
            // exists, or null. Each call touches the disk again.
            string[] candidates = new[]
            {
                Path.Combine(g, "build", "psx-runtime.exe"),
                Path.Combine(g, "build", "Release", "psx-runtime.exe"),
                Path.Combine(g, "build", "runtime", "psx-runtime.exe"),
                Path.Combine(g, "build", "runtime", "Release", "psx-runtime.exe")
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        private string DiscPath()
        {
            return DiscImporter.SourceFor(GameDirectory());
        }

        private string[] GameIds()
        {
            string[] ids = new string[games.Length];
            for (int i = 0; i < games.Length; i++) ids[i] = games[i].Id;
            return ids;
        }

        private void OpenImport()
        {
            if (runtimeRunning) return;
            using (DiscImportForm f = new DiscImportForm(root, GameIds()))
                f.ShowDialog(this);
            RefreshStatus();
        }

        private void OpenOptions()
        {
            if (runtimeRunning) return;
            // Passes the folder of the found runtime, or the expected build folder when none has
            // been built yet.
            string build = RuntimePath() == null ? Path.Combine(GameDirectory(), "build") : Path.GetDirectoryName(RuntimePath());
            using (OptionsForm f = new OptionsForm(GameDirectory(), build,
                games[selected].Title + " " + games[selected].Subtitle, games[selected].Id))
                f.ShowDialog(this);
            // Re-applies the accent and repaints the controls after the modal dialog closes.
            ApplyAccent();
        }

        private void RefreshStatus()
        {
            // Settings are reloaded on every refresh. The feedback button is enabled only when a
            // repository is configured.
            feedbackSettings = FeedbackSettings.Load(root);
            feedback.Enabled = feedbackSettings.Repository != "";
            tips.SetToolTip(feedback, feedback.Enabled
                ? "Opens GitHub in your browser. Review and submit there with your GitHub account."
                : "Feedback opens once the project's GitHub repository is available.");
            // Disc availability is checked for every edition, not only the selected one, because
            // the rail shows a disc state on every row.
            for (int i = 0; i < games.Length; i++)
                available[i] = DiscImporter.SourceFor(Path.Combine(root, "games", games[i].Id)) != null;
            docs.Enabled = File.Exists(DocsPath());
            wiki.Enabled = File.Exists(Path.Combine(root, "wiki", "index.html"));
            // While the runtime runs, only the disc, docs and wiki states are refreshed. PLAY,
            // OPTIONS and the RUNNING status are left as `Launch` set them.
            if (runtimeRunning) { Invalidate(); return; }
            // PLAY needs three things for the selected edition: a disc source, a built runtime and
            // a `game.toml`.
            play.Enabled = available[selected] && RuntimePath() != null && File.Exists(Path.Combine(GameDirectory(), "game.toml"));
            options.Enabled = File.Exists(Path.Combine(GameDirectory(), "game.toml"));
            tips.SetToolTip(play, available[selected] ? "Launch the selected edition." : "Disc missing. Use DISCS to import this edition.");
            // Problems are reported in priority order: missing disc first, then missing build,
            // then missing config. Only the first one found becomes the status.
            if (!available[selected])
            {
                status = "DISC MISSING  ·  use DISCS to import this edition";
                statusColor = Theme.Faint;
            }
            else if (RuntimePath() == null)
            {
                status = "BUILD REQUIRED  ·  compile this game's runtime, then refresh";
                statusColor = Theme.Warn;
            }
            else if (!File.Exists(Path.Combine(GameDirectory(), "game.toml")))
            {
                status = "CONFIG REQUIRED  ·  expected game.toml in the game folder";
                statusColor = Theme.Warn;
            }
            else
            {
                DiscRegistration reg = DiscImporter.Registered(GameDirectory());
                // A registered disc whose note does not begin with "Matches the reference" is
                // treated as an alternate rip. It gets the warning color instead of the OK color.
                bool alternate = reg != null && !reg.Note.StartsWith("Matches the reference");
                status = "READY  ·  " + (reg != null ? (alternate ? "boot code verified; alternate rip" : "reference disc verified") : "disc from the collection folder");
                statusColor = alternate ? Theme.Warn : Theme.Ok;
                if (reg != null) tips.SetToolTip(play, reg.Source + "\n" + reg.Note);
            }
            Invalidate();
        }

        /// <summary>
        /// `async void`, because this is started from event handlers. Errors thrown before the
        /// first await are caught by the try block below.
        /// </summary>
        private async void Launch()
        {
            if (runtimeRunning) return;
            // Refreshes first so the `play.Enabled` check below reflects the current files and not
            // a stale paint.
            RefreshStatus();
            if (!play.Enabled) return;
            string runtime = RuntimePath();
            if (runtime == null)
            {
                MessageBox.Show(this, "The selected game has no built runtime yet.\n\nExpected:\n" + Path.Combine(GameDirectory(), "build", "psx-runtime.exe") + "\n\nRun the collection's build script, then choose Refresh.",
                    "Runtime build required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With no disc, the import dialog opens first, and the launch continues only if that
            // import produced a disc source.
            if (DiscPath() == null)
            {
                OpenImport();
                if (DiscPath() == null) return;
            }
            if (!File.Exists(Path.Combine(GameDirectory(), "game.toml")))
            {
                MessageBox.Show(this, "The game configuration has not been prepared.\n\nExpected:\n" + Path.Combine(GameDirectory(), "game.toml"),
                    "Game configuration required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Default command line: the config, the disc, the save folder and a flag asking the
            // runtime to skip its own launcher. Paths are quoted so spaces survive.
            string args = "--game \"" + Path.Combine(GameDirectory(), "game.toml") + "\" --disc \"" + DiscPath()
                + "\" --no-launcher --memcard-dir \"" + Path.Combine(GameDirectory(), "saves") + "\"";
            string launchArgsPath = Path.Combine(GameDirectory(), "launch-args.txt");
            // A `launch-args.txt` in the game folder replaces the default command line completely.
            // Only `{disc}` and `{game}` are substituted, so it must spell out everything else
            // itself.
            if (File.Exists(launchArgsPath))
                args = File.ReadAllText(launchArgsPath).Trim().Replace("{disc}", DiscPath()).Replace("{game}", GameDirectory());
            try
            {
                // The flag is set before the await, so clicks, keys and `Activated` refreshes that
                // arrive while the runtime runs are blocked or leave the status alone.
                runtimeRunning = true;
                play.Enabled = false;
                options.Enabled = false;
                status = "RUNNING  ·  " + games[selected].Title + " " + games[selected].Subtitle;
                statusColor = Theme.Accent;
                Invalidate();
                RuntimeResult result = await RuntimeRunner.Run(runtime, args, GameDirectory());
                // The window may be closed while the runtime runs. After the await, nothing
                // touches the form once it is disposed.
                if (IsDisposed) return;
                status = result.ExitCode == 0
                    ? "RUNTIME CLOSED  ·  ready to launch again"
                    : "RUNTIME EXITED WITH CODE " + result.ExitCode + "  ·  see the log in the game's logs folder";
                statusColor = result.ExitCode == 0 ? Theme.Ok : Theme.Warn;
                if (result.ExitCode != 0)
                    MessageBox.Show(this, "The runtime exited with code " + result.ExitCode + ".\n\nDiagnostic log:\n" + result.LogPath,
                        "Runtime exited", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Invalidate();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                status = "LAUNCH FAILED  ·  see the error details and runtime log";
                statusColor = Theme.Warn;
                Invalidate();
                MessageBox.Show(this, ex.Message, "Unable to launch runtime", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The flag is cleared in finally so the launcher recovers after both normal exits
                // and exceptions; the exit status set above stays shown until the next refresh.
                runtimeRunning = false;
                // `RefreshStatus` would overwrite the exit or failure message with the normal
                // READY text. The message is saved here and put back after the refresh has
                // re-enabled the buttons.
                string shown = status; Color shownColor = statusColor;
                if (!IsDisposed) { RefreshStatus(); status = shown; statusColor = shownColor; }
            }
        }

        private void OpenFeedback()
        {
            // Loads fresh settings so the URL uses the current repository. A null URL means
            // feedback cannot be opened, so the refresh just updates the button state instead.
            string url = FeedbackSettings.Load(root).IssueUrl(games[selected]);
            if (url == null) { RefreshStatus(); return; }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // The fallback text uses the repository stored by the last `RefreshStatus`, not
                // the settings just loaded above.
                MessageBox.Show(this, "Your browser could not be opened. Please try again or visit github.com/" + feedbackSettings.Repository + "/issues.",
                    "Open feedback", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Prep(g);
            Game game = games[selected];
            Image cover = covers[selected];

            // Every paint starts from a solid background fill over the whole client area.
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);

            Rectangle content = new Rectangle(Rail, 0, ClientSize.Width - Rail, ClientSize.Height);

            // Cover art wash on the right side of the content area
            if (cover != null)
            {
                using (ImageAttributes ia = new ImageAttributes())
                {
                    // Scales red, green and blue to 55% and alpha to 30%, so the cover shows only
                    // as a faint, dark backdrop.
                    ia.SetColorMatrix(new ColorMatrix { Matrix00 = 0.55f, Matrix11 = 0.55f, Matrix22 = 0.55f, Matrix33 = 0.3f });
                    // The wash is 200 pixels taller than the content area and drawn from y=-100,
                    // so it overflows by 100 pixels at the top and bottom. The width follows the
                    // cover's aspect ratio, and the image is pushed 120 pixels past the right
                    // edge.
                    int h = content.Height + 200;
                    int w = (int)(h * cover.Width / (float)cover.Height);
                    Rectangle dest = new Rectangle(content.Right - w + 120, -100, w, h);
                    g.DrawImage(cover, dest, 0, 0, cover.Width, cover.Height, GraphicsUnit.Pixel, ia);
                }
                // At 0° the gradient runs left to right from solid background to transparent,
                // fading the wash in from the left. The 90° pass below fades it out toward the
                // bottom.
                using (LinearGradientBrush lg = new LinearGradientBrush(content, Theme.Bg, Theme.Alpha(Theme.Bg, 0), 0f))
                    g.FillRectangle(lg, content);
                using (LinearGradientBrush lg = new LinearGradientBrush(content, Theme.Alpha(Theme.Bg, 0), Theme.Bg, 90f))
                    g.FillRectangle(lg, content);
            }
            // A soft accent tint (alpha 34, fading to 0 toward the right) is drawn even when there
            // is no cover.
            using (LinearGradientBrush tint = new LinearGradientBrush(content, Theme.Alpha(game.Accent, 34), Theme.Alpha(game.Accent, 0), 0f))
                g.FillRectangle(tint, content);

            // Rail
            using (SolidBrush rail = new SolidBrush(Theme.Panel)) g.FillRectangle(rail, 0, 0, Rail, ClientSize.Height);
            // A one-pixel divider on the rail's right edge.
            using (Pen rp = new Pen(Theme.Line)) g.DrawLine(rp, Rail, 0, Rail, ClientSize.Height);
            Theme.DrawText(g, "PSX TRILOGY RECOMP", Theme.Font(14f, FontStyle.Bold), Theme.Text, new Rectangle(24, 24, 300, 30), TextFormatFlags.VerticalCenter);
            Theme.Wrap(g, "A PSX Recomp Trilogy of Three Trilogy Games", Theme.Font(9f, FontStyle.Regular), Theme.Muted, new Rectangle(Rail - 315, 57, 292, 35));
            Theme.DrawText(g, "LIBRARY", Theme.Font(8f, FontStyle.Bold), Theme.Faint, new Rectangle(Rail - 315, 100, 200, 18), TextFormatFlags.VerticalCenter);
            // Rows are drawn from the rectangles set by `LayoutControls`, so a paint before layout
            // would draw them with empty bounds.
            for (int i = 0; i < games.Length; i++) DrawRow(g, i);
            Theme.DrawText(g, "3 GAMES · 6 EDITIONS · PSXRECOMP", Theme.Font(7.5f, FontStyle.Bold), Theme.Faint, new Rectangle(Rail - 315, ClientSize.Height - 64, 300, 18), TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, "UNOFFICIAL FAN PROJECT  ·  OWN YOUR DISCS", Theme.Font(7.5f, FontStyle.Regular), Theme.Faint, new Rectangle(Rail - 315, ClientSize.Height - 44, 300, 18), TextFormatFlags.VerticalCenter);

            // Cover + info
            Rectangle cr = CoverRect;
            if (cover != null)
            {
                // A drop shadow offset 10 pixels right and 18 down, drawn before the cover so the
                // cover sits on top of it.
                Theme.FillRound(g, new Rectangle(cr.X + 10, cr.Y + 18, cr.Width, cr.Height), 8, Theme.Alpha(Color.Black, 150));
                using (GraphicsPath path = Theme.Round(cr, 6))
                {
                    // Clipping to the rounded path gives the cover rounded corners. The clip is
                    // reset straight after, so later drawing is not cut off.
                    g.SetClip(path);
                    DrawCover(g, cover, cr, !available[selected]);
                    g.ResetClip();
                }
                Theme.DrawRound(g, cr, 6, Theme.Alpha(Color.White, 40), 1f);
            }
            else
            {
                Theme.FillRound(g, cr, 6, Theme.Panel2);
                Theme.DrawText(g, "NO COVER ART", Theme.Font(9f, FontStyle.Bold), Theme.Faint, cr, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            int tx = cr.Right + 32;
            int col = ClientSize.Width - tx - 24;
            int y = cr.Y - 6;
            // The region label uses the accent only when a disc is available. A missing disc shows
            // it faint.
            Theme.DrawText(g, game.Region, Theme.Font(9f, FontStyle.Bold), available[selected] ? game.Accent : Theme.Faint, new Rectangle(tx, y, col, 22), TextFormatFlags.VerticalCenter);
            y += 30;
            Theme.DrawText(g, game.Title, Theme.Font(46f, FontStyle.Bold), Theme.Text, new Rectangle(tx - 3, y, col, 70), TextFormatFlags.VerticalCenter);
            y += 68;
            Theme.DrawText(g, game.Subtitle, Theme.Font(30f, FontStyle.Bold), Theme.Text, new Rectangle(tx - 2, y, col, 46), TextFormatFlags.VerticalCenter);
            y += 58;
            Theme.DrawText(g, game.Tagline, Theme.Font(12.5f, FontStyle.Regular), Color.FromArgb(214, 218, 226), new Rectangle(tx, y, col, 26), TextFormatFlags.VerticalCenter);
            y += 42;

            int chipX = tx;
            // Each `Chip` returns the X where the next chip starts, so the four chips line up left
            // to right with 10-pixel gaps.
            chipX = Chip(g, "YEAR", game.Year, chipX, y);
            chipX = Chip(g, "DEVELOPER", game.Developer, chipX, y);
            chipX = Chip(g, "PUBLISHER", game.Publisher, chipX, y);
            Chip(g, "SERIAL", game.Serial, chipX, y);
            y += 52;

            Theme.DrawText(g, "MODES", Theme.Font(7.5f, FontStyle.Bold), Theme.Faint, new Rectangle(tx, y, col, 16), TextFormatFlags.VerticalCenter);
            y += 18;
            Theme.Wrap(g, game.Modes, Theme.Font(9.5f, FontStyle.Regular), Theme.Muted, new Rectangle(tx, y, col, 40));
            y += 46;

            Size statusSize = Theme.Measure(status, Theme.Font(8.5f, FontStyle.Bold));
            // The status pill fits its text plus 34 pixels (the dot and padding) but never grows
            // wider than the text column.
            Rectangle chip = new Rectangle(tx, y, Math.Min(col, statusSize.Width + 34), 26);
            Theme.FillRound(g, chip, 13, Theme.Alpha(statusColor, 28));
            using (SolidBrush dot = new SolidBrush(statusColor)) g.FillEllipse(dot, chip.X + 11, chip.Y + 9, 8, 8);
            Theme.DrawText(g, status, Theme.Font(8.5f, FontStyle.Bold), statusColor, new Rectangle(chip.X + 26, chip.Y, chip.Width - 30, chip.Height), TextFormatFlags.VerticalCenter);

            // The blurb gets the space between the button rows and the feedback panel, up to 90
            // pixels, and is skipped below 36. At 1280×800 that space is 676-556-36=84. At the
            // 1100×720 minimum it is 596-556-36=4, so the blurb is not drawn.
            int blurbSpace = Math.Min(90, FeedbackRect.Top - files.Bottom - 36);
            if (blurbSpace >= 36)
                Theme.Wrap(g, game.Blurb, Theme.Font(10f, FontStyle.Regular),
                    Color.FromArgb(190, 196, 206), new Rectangle(Rail + 32, files.Bottom + 24, ClientSize.Width - Rail - 64, blurbSpace));

            Rectangle fr = FeedbackRect;
            Theme.FillRound(g, fr, 8, Theme.Panel2);
            Theme.DrawRound(g, fr, 8, Theme.Line, 1f);
            // The text width leaves room for the feedback button sitting on the panel's right
            // side.
            Theme.DrawText(g, "THREE TRILOGIES. YOUR FEEDBACK.", Theme.Font(10f, FontStyle.Bold), Theme.Text, new Rectangle(fr.X + 18, fr.Y + 12, fr.Width - feedback.Width - 54, 24), TextFormatFlags.VerticalCenter);
            Theme.Wrap(g, feedback.Enabled
                ? "Tell us what works, what breaks, and how the controls feel. Opens GitHub in your browser."
                : "Tell us what works, what breaks, and how the controls feel. GitHub feedback is coming soon.",
                Theme.Font(9f, FontStyle.Regular), Theme.Muted, new Rectangle(fr.X + 18, fr.Y + 38, fr.Width - feedback.Width - 54, 32));

            Theme.DrawText(g, "↑ ↓  or  1–6   SELECT       ENTER   PLAY       O   OPTIONS       F5   REFRESH",
                Theme.Font(8f, FontStyle.Regular), Theme.Faint, new Rectangle(Rail + 32, ClientSize.Height - 26, 700, 20), TextFormatFlags.VerticalCenter);
        }

        private int Chip(Graphics g, string label, string value, int x, int y)
        {
            Font lf = Theme.Font(7f, FontStyle.Bold);
            Font vf = Theme.Font(9f, FontStyle.Bold);
            // The chip is as wide as the wider of its label and value, plus 24 pixels of padding.
            // It returns its right edge plus a 10-pixel gap.
            int w = Math.Max(Theme.Measure(label, lf).Width, Theme.Measure(value, vf).Width) + 24;
            Rectangle r = new Rectangle(x, y, w, 42);
            Theme.FillRound(g, r, 6, Theme.Alpha(Color.White, 14));
            Theme.DrawRound(g, r, 6, Theme.Alpha(Color.White, 24), 1f);
            Theme.DrawText(g, label, lf, Theme.Faint, new Rectangle(x + 12, y + 6, w - 16, 14), TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, value, vf, Theme.Text, new Rectangle(x + 12, y + 20, w - 16, 18), TextFormatFlags.VerticalCenter);
            return x + w + 10;
        }

        private void DrawRow(Graphics g, int i)
        {
            Rectangle r = rows[i];
            Game game = games[i];
            bool active = i == selected;
            // The selected row gets the strongest panel color, and a hovered row gets a lighter
            // one. Other rows keep the rail background.
            if (active) Theme.FillRound(g, r, 8, Theme.Panel3);
            else if (i == hoverRow) Theme.FillRound(g, r, 8, Theme.Panel2);
            if (active)
            {
                // The accent bar marks only the selected row. It turns faint when that edition's
                // disc is missing.
                using (SolidBrush bar = new SolidBrush(available[i] ? game.Accent : Theme.Faint))
                    g.FillRectangle(bar, r.X, r.Y + 18, 4, r.Height - 36);
            }
            Rectangle thumb = new Rectangle(r.X + 22, r.Y + 12, 52, 60);
            if (covers[i] != null)
            {
                using (GraphicsPath path = Theme.Round(thumb, 4))
                {
                    g.SetClip(path);
                    DrawCover(g, covers[i], thumb, !available[i]);
                    g.ResetClip();
                }
            }
            else Theme.FillRound(g, thumb, 4, Theme.Panel2);
            // Thumbnails on unselected rows are dimmed with a semi-transparent overlay in the rail
            // color.
            if (!active)
            {
                using (SolidBrush dim = new SolidBrush(Theme.Alpha(Theme.Panel, 90))) g.FillRectangle(dim, thumb);
            }
            Theme.DrawText(g, game.Region, Theme.Font(7.5f, FontStyle.Bold), available[i] && active ? game.Accent : Theme.Faint, new Rectangle(r.X + 88, r.Y + 12, r.Width - 100, 16), TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, game.Title + " " + game.Subtitle, Theme.Font(10.5f, FontStyle.Bold),
                available[i] ? (active ? Theme.Text : Theme.Muted) : Theme.Faint, new Rectangle(r.X + 88, r.Y + 30, r.Width - 100, 22), TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, available[i] ? "DISC AVAILABLE" : "DISC MISSING", Theme.Font(7.5f, FontStyle.Bold), available[i] ? Theme.Muted : Theme.Faint, new Rectangle(r.X + 88, r.Y + 56, r.Width - 100, 16), TextFormatFlags.VerticalCenter);
        }

        private static void DrawCover(Graphics g, Image cover, Rectangle rect, bool missing)
        {
            // Covers are drawn unchanged when the disc is present.
            if (!missing)
            {
                g.DrawImage(cover, rect);
                return;
            }
            using (ImageAttributes ia = new ImageAttributes())
            {
                // GDI+ applies this matrix to the color as a row vector, so each output channel
                // becomes 0.18·R + 0.35·G + 0.07·B. This gives a grayscale image at about 60%
                // brightness, with alpha unchanged.
                ia.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { 0.18f, 0.18f, 0.18f, 0f, 0f },
                    new[] { 0.35f, 0.35f, 0.35f, 0f, 0f },
                    new[] { 0.07f, 0.07f, 0.07f, 0f, 0f },
                    new[] { 0f, 0f, 0f, 1f, 0f },
                    new[] { 0f, 0f, 0f, 0f, 1f }
                }));
                g.DrawImage(cover, rect, 0, 0, cover.Width, cover.Height, GraphicsUnit.Pixel, ia);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The cover bitmaps are owned copies made in the constructor, so the form disposes
                // them. The buttons are in `Controls` and are disposed by the base class.
                foreach (Image img in covers) if (img != null) img.Dispose();
                tips.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
