/*
 * Builds a modal options window that edits several configuration files: settings.toml,
 * collection.ini, keybinds.ini, input.ini and config.ini beside the runtime, plus
 * mouse-controls.ini and game.toml in the game directory. The constructor lays out the chrome,
 * then BuildPages opens each document and creates the pages in order. Each row builder registers a
 * Setting on the newest page and wires its Read and Write delegates to a control, so builders must
 * run after the Page call they belong to. Save reads every Setting, validates it, rewrites only
 * keys that differ from the loaded value, writes the touched documents and then takes the saved
 * values as the new baseline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DieHardCollection {
    /// <summary>
    /// Throughout the form an empty string means unset. Write("") returns a control to its default
    /// look, Read returns "" when nothing explicit is chosen, and Save hands that to
    /// OptionsDocument.Put as null instead of an encoded value.
    /// </summary>
    internal sealed class OptionsForm : Form {
        /// <summary>
        /// gameDirectory holds mouse-controls.ini, game.toml and keyboard-preset.ini;
        /// runtimeDirectory holds the shared runtime files. gameId picks the mouse defaults and
        /// which Mouse page is built.
        /// </summary>
        readonly string gameDirectory; readonly string runtimeDirectory; readonly string gameId;
        Panel host = new Panel();
        SectionNav nav = new SectionNav();
        /// <summary>
        /// pages, pageNames and pageSettings are parallel lists indexed by nav position, and each
        /// Page call appends to all three. A page's index in these lists is the same as its index
        /// in nav.Items.
        /// </summary>
        List<Panel> pages = new List<Panel>();
        List<string> pageNames = new List<string>();
        List<List<Setting>> pageSettings = new List<List<Setting>>();
        /// <summary>
        /// Every registered Setting across all pages, in build order. Save, SetValue, GetValue and
        /// ApplyPreset all walk this list.
        /// </summary>
        List<Setting> all = new List<Setting>();
        /// <summary>
        /// The game.toml editor is kept outside all because it saves the whole text, not individual
        /// keys.
        /// </summary>
        DarkTextBox advanced; OptionsDocument advancedDoc;
        Label title = new Label();
        Label crumb = new Label();
        List<Action> pendingSaves = new List<Action>();

        public OptionsForm(string gameDirectory, string runtimeDirectory, string title, string gameId) {
            this.gameDirectory = gameDirectory;
            this.runtimeDirectory = runtimeDirectory;
            this.gameId = gameId;
            Text = title + " — Options"; BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = Theme.Font(10f); ClientSize = new Size(1180, 760);
            MinimumSize = new Size(980, 620);
            // KeyPreview lets OnKeyDown see Ctrl+S even while a child control has focus.
            StartPosition = FormStartPosition.CenterParent; KeyPreview = true; DoubleBuffered = true;

            var bar = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Bg };
            var eyebrow = new Label { Text = title.ToUpperInvariant(), ForeColor = Theme.Accent, Font = Theme.Font(9f, FontStyle.Bold), Location = new Point(28, 18), AutoSize = true };
            this.title.Text = "OPTIONS"; this.title.ForeColor = Theme.Text; this.title.Font = Theme.Font(24f, FontStyle.Bold);
            this.title.Location = new Point(26, 34); this.title.AutoSize = true;
            crumb.ForeColor = Theme.Muted; crumb.Font = Theme.Font(9.5f); crumb.AutoSize = true;
            crumb.Location = new Point(300, 50);
            bar.Controls.Add(eyebrow); bar.Controls.Add(this.title); bar.Controls.Add(crumb);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Panel };
            var save = new FlatButton("SAVE OPTIONS", true) { Size = new Size(170, 42) };
            var cancel = new FlatButton("CANCEL", false) { Size = new Size(120, 42), DialogResult = DialogResult.Cancel };
            var reset = new FlatButton("RESET THIS PAGE", false) { Size = new Size(160, 42), Tint = Theme.Panel2 };
            var note = new Label { Text = "Changes apply on the next launch. Unset values use the runtime's defaults.", ForeColor = Theme.Muted, Font = Theme.Font(9f), AutoSize = true };
            footer.Controls.Add(save); footer.Controls.Add(cancel); footer.Controls.Add(reset); footer.Controls.Add(note);
            // Buttons are positioned on resize rather than anchored: Save and Cancel stay at the
            // right edge, Reset and the note at the left.
            footer.Resize += delegate {
                save.Location = new Point(footer.Width - save.Width - 24, 15);
                cancel.Location = new Point(save.Left - cancel.Width - 10, 15);
                reset.Location = new Point(24, 15);
                note.Location = new Point(reset.Right + 16, 27);
            };
            // Save throws on a multi-line or out-of-range value. The message box then reports it
            // and the form stays open with the edits intact; DialogResult is set only after a
            // successful save.
            save.Click += delegate { try { Save(); DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Options not saved", MessageBoxButtons.OK, MessageBoxIcon.Hand); } };
            reset.Click += delegate { ResetPage(nav.SelectedIndex); };
            // Escape closes the form through the Cancel button, which already carries
            // DialogResult.Cancel, so nothing is written.
            CancelButton = cancel;

            var navPanel = new Panel { Dock = DockStyle.Left, Width = 232, BackColor = Theme.Panel };
            nav.Dock = DockStyle.Fill; navPanel.Controls.Add(nav);
            navPanel.Padding = new Padding(0, 12, 0, 0);
            // Switching sections only changes visibility. Edits on hidden pages stay in their
            // controls until Save.
            nav.SelectedChanged += delegate { ShowPage(nav.SelectedIndex); };

            host.Dock = DockStyle.Fill; host.BackColor = Theme.Bg;
            host.Padding = new Padding(28, 6, 28, 10);
            // The fill panel is added first and the docked edges after, so WinForms docks bar,
            // footer and navPanel to their edges first and host fills the space that is left.
            Controls.Add(host); Controls.Add(navPanel); Controls.Add(footer); Controls.Add(bar);
            // Pages must exist before ShowPage(0) so that index 0 is valid and the first page and
            // its title are shown.
            BuildPages();
            ShowPage(0);
        }

        void BuildPages() {
            // The second argument marks a document as TOML. Decode and Encode use it to choose
            // between quoted TOML strings and raw INI text.
            var settingsDoc = new OptionsDocument(Path.Combine(runtimeDirectory, "settings.toml"), true);
            var collectionDoc = new OptionsDocument(Path.Combine(runtimeDirectory, "collection.ini"), false);
            var keybindsDoc = new OptionsDocument(Path.Combine(runtimeDirectory, "keybinds.ini"), false);
            var inputDoc = new OptionsDocument(Path.Combine(runtimeDirectory, "input.ini"), false);
            var configDoc = new OptionsDocument(Path.Combine(runtimeDirectory, "config.ini"), false);
            // Unlike the other documents, the mouse file lives in the game directory, so each game
            // keeps its own mouse settings.
            var mouseDoc = new OptionsDocument(Path.Combine(gameDirectory, "mouse-controls.ini"), false);
            // When the file is empty, this seeds its Original text with a full set of keys for
            // this game. Save's Put calls start from Original, so a first save writes these lines
            // along with the changed key.
            if ((gameId == "dht" || gameId == "dht-pal") && mouseDoc.Original == "")
                mouseDoc.Original = "enabled = true\ninvert_y = false\nswap_wheel = false\nleft_action = fire\nright_action = reload\nwheel_up_action = rocket\nwheel_down_action = grenade\n";
            if ((gameId == "dht2" || gameId == "dht2-pal") && mouseDoc.Original == "")
                mouseDoc.Original = "enabled = true\ninvert_y = false\nswap_wheel = false\nleft_action = cross\nright_action = r1\nwheel_up_action = r2\nwheel_down_action = l2\n";
            if ((gameId == "alien" || gameId == "alien-pal") && mouseDoc.Original == "")
                mouseDoc.Original = "enabled = true\ninvert_y = false\nsensitivity_x = 1\nsensitivity_y = 1\nleft_action = fire\nright_action = use\nwheel_up_action = next_weapon\nwheel_down_action = next_weapon\n";

            Page("Display", "Renderer, window, scaling and picture filters. Written to settings.toml beside the runtime.");
            Choice(settingsDoc, "video", "renderer", "Renderer", "OpenGL is the accelerated path; Software rasterises on the CPU. Vulkan is not compiled into these builds.",
                V("opengl", "software"), L("OPENGL", "SOFTWARE"));
            Choice(settingsDoc, "video", "fullscreen", "Screen mode", "Borderless uses the desktop resolution; Exclusive changes the display mode.",
                V("0", "1", "2"), L("WINDOWED", "BORDERLESS", "EXCLUSIVE"));
            // The last argument is only the slider position shown while unset. For example, with
            // no window_width key the slider sits at 1280 and reads "DEFAULT  1280px".
            Range(settingsDoc, "video", "window_width", "Window width", "Width of the windowed game view in pixels. Unset fits the display.", 640, 3840, 16, 0, "px", 1280);
            Choice(settingsDoc, "video", "supersampling", "Internal resolution", "Render scale relative to the PS1's native resolution. Higher values sharpen 3D at a GPU cost.",
                V("1", "2", "3", "4"), L("1×", "2×", "3×", "4×"));
            Choice(settingsDoc, "video", "aspect_ratio", "Aspect ratio", "4:3 is the original picture. Wider values use the runtime's widescreen projection where the game supports it.",
                V("4:3", "16:9", "16:10", "21:9"), L("4:3", "16:9", "16:10", "21:9"));
            Toggle(settingsDoc, "video", "adaptive_view", "Adaptive view", "Follow the live window shape between 4:3 and the widest supported mode. Only active for games that expose it.", false);
            // The last two arrays map alternate stored spellings onto listed values. A file
            // holding "vsync" shows as ON ("on"), and "off" shows as OFF ("immediate").
            Choice(settingsDoc, "video", "vsync", "V-Sync", "On locks presentation to the display refresh; Off presents immediately; Adaptive tears only when the frame is late.",
                V("on", "immediate", "adaptive"), L("ON", "OFF", "ADAPTIVE"), new[] { "vsync", "off" }, new[] { "on", "immediate" });
            Choice(settingsDoc, "video", "texture_filtering", "Texture filtering", "Nearest keeps the original pixel look; Bilinear smooths textures.", V("nearest", "bilinear"), L("NEAREST", "BILINEAR"));
            Toggle(settingsDoc, "video", "perspective_texturing", "Perspective-correct textures", "Removes the PS1's affine texture warping on world polygons. Recommended on.", false);
            Tri(settingsDoc, "video", "antialiasing", "Anti-aliasing", "Edge smoothing on the supersampled image.");
            Choice(settingsDoc, "video", "fmv_filter", "Video (FMV) filter", "Scaling filter used for full-motion video sequences.",
                V("nearest", "bilinear", "bicubic", "sharp"), L("NEAREST", "BILINEAR", "BICUBIC", "SHARP"));
            Choice(settingsDoc, "video", "crt_filter", "CRT emulation", "Screen look applied to the final image.",
                V("raw", "crt", "composite", "trinitron"), L("OFF", "CRT", "COMPOSITE", "TRINITRON"));
            Tri(settingsDoc, "video", "scanlines", "Scanlines", "Overlay horizontal scanlines on the picture.");
            // Two decimals with step 0.05, so values read back as e.g. "0.35". Encode forces a
            // decimal point on this one key when writing TOML.
            Range(settingsDoc, "video", "scanline_strength", "Scanline strength", "How dark the scanlines are.", 0, 1, 0.05, 2, "", 0.5);
            Toggle(settingsDoc, "video", "frame_interpolation", "Frame interpolation", "Synthesise in-between frames for smoother motion on high-refresh displays.", false);
            Choice(settingsDoc, "video", "frame_interpolation_fps", "Interpolation target", "Output frame rate when interpolation is on. Off follows the game's own rate.",
                V("0", "90", "120", "144", "165", "240"), L("OFF", "90", "120", "144", "165", "240"));
            Tri(settingsDoc, "video", "low_latency_input", "Low-latency input", "Sample the controller as late as possible each frame.");
            Toggle(settingsDoc, "video", "auto_skip_fmv", "Skip FMVs", "Skip full-motion video sequences automatically.", false);
            // This row exists only when the key is already in settings.toml. Choosing Default then
            // gives Save an empty value for it, so it is not offered on files that lack it.
            if (settingsDoc.Values().ContainsKey("video.geometry_correction"))
                Tri(settingsDoc, "video", "geometry_correction", "Geometry correction (legacy key)", "Present in settings.toml but documented by the runtime as visually broken. Choose Default to remove it.");

            Page("Audio", "Master volume and the emulated sound unit.");
            // Volume is the only setting stored in collection.ini rather than settings.toml.
            Range(collectionDoc, "audio", "volume", "Master volume", "Overall volume for this game. In-game music and effects balance is set in the game's own options.", 0, 100, 1, 0, "%", 100);
            Choice(settingsDoc, "audio", "frequency", "Output sample rate", "Host mixing rate. 44100 is the safe default; 32000/32040 match the original SPU clock.",
                V("32000", "32040", "44100", "48000"), L("32000", "32040", "44100", "48000"));
            Tri(settingsDoc, "audio", "spu_hq", "High-quality SPU", "Higher-quality resampling and reverb in the emulated sound unit.");

            Page("Assists", "Rewind, save states and their controller shortcuts.");
            // The rewind settings sit in the video section even though they are shown on the
            // Assists page. Pages group rows for display and do not need to match the file's
            // sections.
            Toggle(settingsDoc, "video", "rewind", "Rewind", "Keep a ring of machine snapshots so you can rewind play. Costs a few hundred MB of memory while on.", false);
            Choice(settingsDoc, "video", "rewind_depth", "Rewind depth", "How many snapshots are kept.", V("50", "100", "150", "200"), L("50", "100", "150", "200"));
            Choice(settingsDoc, "video", "rewind_interval", "Snapshot interval", "Frames between snapshots. Lower is finer-grained and heavier.", V("1", "4", "8", "12", "15"), L("1", "4", "8", "12", "15"));
            // padCodes and padLabels pair up by index. The leading "" entry gives each picker a
            // DEFAULT choice, so Pick adds no reset button for these rows.
            var padCodes = new string[] { "", "0", "1272", "2040", "1528", "1080", "5", "7", "8", "9", "10", "11", "1", "2", "3", "4" };
            var padLabels = new string[] { "DEFAULT", "OFF", "SELECT + R3", "SELECT + R1", "SELECT + L1", "SELECT + START", "BACK / VIEW", "START / MENU", "L3", "R3", "LB", "RB", "A", "B", "X", "Y" };
            Pick(settingsDoc, "hotkeys", "rewind_pad", "Rewind (controller)", "Hold to rewind. Default: Select + R3.", padCodes, padLabels);
            Pick(settingsDoc, "hotkeys", "save_state_menu_pad", "Save-state menu (controller)", "Opens the runtime save-state menu. Default: Select + R1.", padCodes, padLabels);
            Pick(settingsDoc, "hotkeys", "fast_forward_pad", "Fast-forward, hold (controller)", "Runs the game at full speed while held. Default: Select + L1.", padCodes, padLabels);
            Pick(settingsDoc, "hotkeys", "fast_forward_toggle_pad", "Fast-forward, toggle (controller)", "Press once to latch fast-forward. Default: off.", padCodes, padLabels);

            Page("Keyboard", "Keyboard and mouse-button bindings for player one. Click a key, then press the new key or mouse button. Written to keybinds.ini.");
            // The preset bar must be added before the KeyPair rows, because it captures this
            // page's setting list while Keyboard is the newest page.
            KeyPresetBar(keybindsDoc);
            // Buttons, ButtonLabels and ButtonGroups are parallel arrays of equal length. Each
            // index gives one player1 key, its label and its group header.
            for (int i = 0; i < Buttons.Length; i++)
                KeyPair(keybindsDoc, "player1", Buttons[i], ButtonLabels[i], ButtonGroups[i], false);

            Page("Gamepad", "Controller mapping in SDL/Xbox terms. Written to input.ini and settings.toml.");
            Toggle(inputDoc, "controller", "enabled", "Controller enabled", "Read a game controller if one is connected.", true);
            Range(inputDoc, "controller", "device", "Controller index", "Which connected controller drives player one.", 0, 7, 1, 0, "", 0);
            // Both ranges span 0–32767. The input.ini slider defaults to 3277 when unset, while
            // the settings.toml one shows 0.
            Range(inputDoc, "controller", "deadzone", "Stick deadzone", "Axis travel ignored around centre (0–32767).", 0, 32767, 1, 0, "", 3277);
            Choice(settingsDoc, "controller", "p1_mode", "Pad mode", "Digital is the original pad; Analog reports the DualShock sticks to the game.", V("digital", "analog"), L("DIGITAL", "ANALOG"));
            Range(settingsDoc, "controller", "p1_deadzone", "Analog deadzone (runtime)", "Runtime-side deadzone applied in analog mode.", 0, 32767, 1, 0, "", 0);
            TextRow(settingsDoc, "controller", "p1_device", "Preferred device", "Controller name or SDL GUID to prefer for player one. Leave blank for the first controller.", true);
            // btnCodes and btnLabels pair by index. "" means DEFAULT and "none" is a real code
            // shown as UNBOUND, so clearing a binding and leaving it unset are different values.
            var btnCodes = new string[] { "", "none", "a", "b", "x", "y", "back", "start", "guide", "leftshoulder", "rightshoulder", "lefttrigger", "righttrigger", "leftstick", "rightstick", "dpup", "dpdown", "dpleft", "dpright", "leftx-", "leftx+", "lefty-", "lefty+", "rightx-", "rightx+", "righty-", "righty+" };
            var btnLabels = new string[] { "DEFAULT", "UNBOUND", "A", "B", "X", "Y", "BACK / VIEW", "START / MENU", "GUIDE", "LB", "RB", "LT", "RT", "L3 (STICK CLICK)", "R3 (STICK CLICK)", "D-PAD UP", "D-PAD DOWN", "D-PAD LEFT", "D-PAD RIGHT", "LEFT STICK ←", "LEFT STICK →", "LEFT STICK ↑", "LEFT STICK ↓", "RIGHT STICK ←", "RIGHT STICK →", "RIGHT STICK ↑", "RIGHT STICK ↓" };
            // These Pick calls pass a null hint, which Row receives as "", so these rows use the
            // shorter hint-less height, with 4 picker columns.
            for (int i = 0; i < Buttons.Length; i++)
                Pick(inputDoc, "mapping", Buttons[i], ButtonLabels[i], null, btnCodes, btnLabels, ButtonGroups[i], 4);

            // Only one of these three branches runs, and other games get no Mouse page at all. The
            // section is "", so these settings register with ids of the form ".enabled".
            if (gameId == "dht" || gameId == "dht-pal") {
                Page("Mouse", "Die Hard Trilogy mouse controls. Aiming is active in Die Harder; the other two modes keep keyboard movement with mouse buttons.");
                Toggle(mouseDoc, "", "enabled", "Mouse controls", "Enable mouse input for all three modes.", true);
                Toggle(mouseDoc, "", "invert_y", "Invert vertical aim", "Flip the up/down axis while aiming.", false);
                Toggle(mouseDoc, "", "swap_wheel", "Swap wheel directions", "Exchange the wheel-up and wheel-down actions.", false);
                var dhtActions = new string[] { "fire", "reload", "rocket", "grenade", "none" };
                var dhtLabels = new string[] { "FIRE", "RELOAD", "ROCKET", "GRENADE", "NONE" };
                // The action lists contain no "" entry, so the picker shows NONE when empty. These
                // rows do get a reset button, which writes "".
                Pick(mouseDoc, "", "left_action", "Left button", "Die Harder action. Other modes: fire (Die Hard) or accelerate (With a Vengeance).", dhtActions, dhtLabels, "DIE HARDER ACTIONS", 3);
                Pick(mouseDoc, "", "right_action", "Right button", "Die Harder action. Other modes: grenade (Die Hard) or brake (With a Vengeance).", dhtActions, dhtLabels, "DIE HARDER ACTIONS", 3);
                Pick(mouseDoc, "", "wheel_up_action", "Wheel up", "Die Harder action. Other modes cycle grenades or the camera view.", dhtActions, dhtLabels, "DIE HARDER ACTIONS", 3);
                Pick(mouseDoc, "", "wheel_down_action", "Wheel down", "Die Harder action. Other modes cycle grenades or the camera view.", dhtActions, dhtLabels, "DIE HARDER ACTIONS", 3);
            } else if (gameId == "dht2" || gameId == "dht2-pal") {
                Page("Mouse", "Die Hard Trilogy 2 mouse controls. Aiming follows the shooter sections automatically; other sections keep keyboard movement plus mouse buttons.");
                Toggle(mouseDoc, "", "enabled", "Mouse controls", "Enable mouse input in gameplay.", true);
                Toggle(mouseDoc, "", "invert_y", "Invert vertical aim", "Flip the up/down axis while aiming.", false);
                Toggle(mouseDoc, "", "swap_wheel", "Swap wheel directions", "Exchange the wheel-up and wheel-down actions.", false);
                var d2Actions = new string[] { "cross", "circle", "square", "triangle", "l1", "r1", "l2", "r2", "none" };
                var d2Labels = new string[] { "CROSS ✕ (FIRE)", "CIRCLE ○", "SQUARE □", "TRIANGLE △", "L1", "R1 (RELOAD)", "L2 (SECONDARY)", "R2 (PRIMARY CYCLE)", "NONE" };
                Pick(mouseDoc, "", "left_action", "Left button", "PSX button sent while the left mouse button is held. Default: Cross (fire).", d2Actions, d2Labels, "BUTTONS", 3);
                Pick(mouseDoc, "", "right_action", "Right button", "Default: R1 (reload).", d2Actions, d2Labels, "BUTTONS", 3);
                Pick(mouseDoc, "", "wheel_up_action", "Wheel up", "Default: R2 (cycle primary weapon).", d2Actions, d2Labels, "BUTTONS", 3);
                Pick(mouseDoc, "", "wheel_down_action", "Wheel down", "Default: L2 (cycle secondary weapon).", d2Actions, d2Labels, "BUTTONS", 3);
            } else if (gameId == "alien" || gameId == "alien-pal") {
                Page("Mouse", "Alien Trilogy mouse look. Click the game window to capture the mouse; Escape releases it.");
                Toggle(mouseDoc, "", "enabled", "Mouse look", "Enable relative mouse look in gameplay.", true);
                Toggle(mouseDoc, "", "invert_y", "Invert vertical look", "Flip the up/down axis.", false);
                // Sensitivity runs from 0.05 to 8 in 0.05 steps. An unset value displays as
                // "DEFAULT  1×".
                Range(mouseDoc, "", "sensitivity_x", "Horizontal sensitivity", "Yaw speed multiplier.", 0.05, 8, 0.05, 2, "×", 1);
                Range(mouseDoc, "", "sensitivity_y", "Vertical sensitivity", "Pitch speed multiplier.", 0.05, 8, 0.05, 2, "×", 1);
                var atActions = new string[] { "fire", "use", "next_weapon", "secondary", "run", "none" };
                var atLabels = new string[] { "FIRE", "USE", "NEXT WEAPON", "SECONDARY", "RUN", "NONE" };
                Pick(mouseDoc, "", "left_action", "Left button", "Default: fire.", atActions, atLabels, "ACTIONS", 3);
                Pick(mouseDoc, "", "right_action", "Right button", "Default: use.", atActions, atLabels, "ACTIONS", 3);
                Pick(mouseDoc, "", "wheel_up_action", "Wheel up", "Default: next weapon.", atActions, atLabels, "ACTIONS", 3);
                Pick(mouseDoc, "", "wheel_down_action", "Wheel down", "Default: next weapon (the game has no previous-weapon action).", atActions, atLabels, "ACTIONS", 3);
            }

            // The Shortcuts page uses modifier-capturing KeyChips in config.ini's KeyMap section.
            // Here an empty pair reads as "", not "None".
            Page("Shortcuts", "Host shortcuts handled by the runtime window. Modifier keys are captured with the key. Written to config.ini.");
            var shortcutNames = new string[] { "Fullscreen", "Turbo", "TurboToggle", "VolumeUp", "VolumeDown", "DisplayPerf", "Rewind", "SaveStateMenu", "Scanlines" };
            var shortcutText = new string[] { "Toggle fullscreen", "Fast-forward (hold)", "Fast-forward (toggle)", "Volume up", "Volume down", "Performance overlay", "Rewind (hold)", "Save-state menu", "Toggle scanlines" };
            var shortcutDefaults = new string[] { "Alt+Return, Ctrl+F", "Tab", "F9", "Keypad +", "Keypad -", "F10", "F8", "F7", "F6" };
            // shortcutNames, shortcutText and shortcutDefaults pair by index. The default text is
            // only shown as a hint and is never written.
            for (int i = 0; i < shortcutNames.Length; i++)
                KeyPair(configDoc, "KeyMap", shortcutNames[i], shortcutText[i], null, true, "Default: " + shortcutDefaults[i]);

            // Memory-card and BIOS paths are quoted settings, so Encode writes them as escaped
            // TOML strings.
            Page("System", "Memory cards, BIOS and boot behaviour.");
            Tri(settingsDoc, "memcard", "enable1", "Memory card slot 1", "Present a memory card in slot 1.");
            PathRow(settingsDoc, "memcard", "card1", "Slot 1 card file", "Path to a .mcd file. Unset uses the game's saves folder.");
            Tri(settingsDoc, "memcard", "enable2", "Memory card slot 2", "Present a memory card in slot 2.");
            PathRow(settingsDoc, "memcard", "card2", "Slot 2 card file", "Path to a .mcd file. Unset uses the game's saves folder.");
            PathRow(settingsDoc, "bios", "path", "BIOS image", "Optional retail BIOS. Unset uses the bundled OpenBIOS.");
            Toggle(settingsDoc, "video", "bios_hle", "BIOS high-level emulation", "Skip the BIOS shell and accelerate boot. Turn off for pure low-level BIOS behaviour.", true);
            Tri(settingsDoc, "video", "fast_boot", "Fast boot", "Shorten the boot sequence where the runtime allows it.");
            TextRow(settingsDoc, "localization", "language", "Language", "Language code for games with runtime translations. Unset keeps the disc's language.", true);

            // The Advanced page holds a raw text editor for game.toml instead of keyed settings,
            // so its settings list stays empty and Reset This Page does nothing there.
            Page("Advanced", "The complete game configuration (game.toml). This file controls boot addresses and compatibility; edit with care.");
            AdvancedEditor(Path.Combine(gameDirectory, "game.toml"));
        }

        /// <summary>
        /// V and L return their arguments unchanged. They only label the value and caption arrays
        /// in Choice calls.
        /// </summary>
        static string[] V(params string[] v) { return v; }
        static string[] L(params string[] v) { return v; }
        static readonly string[] Buttons = new string[] { "up", "down", "left", "right", "cross", "circle", "square", "triangle", "l1", "r1", "l2", "r2", "l3", "r3", "start", "select", "ls_up", "ls_down", "ls_left", "ls_right", "rs_up", "rs_down", "rs_left", "rs_right" };
        static readonly string[] ButtonLabels = new string[] { "D-Pad Up", "D-Pad Down", "D-Pad Left", "D-Pad Right", "Cross ✕", "Circle ○", "Square □", "Triangle △", "L1", "R1", "L2", "R2", "L3 (stick click)", "R3 (stick click)", "Start", "Select", "Left Stick Up", "Left Stick Down", "Left Stick Left", "Left Stick Right", "Right Stick Up", "Right Stick Down", "Right Stick Left", "Right Stick Right" };
        static readonly string[] ButtonGroups = new string[] { "D-PAD", "D-PAD", "D-PAD", "D-PAD", "FACE BUTTONS", "FACE BUTTONS", "FACE BUTTONS", "FACE BUTTONS", "SHOULDERS", "SHOULDERS", "SHOULDERS", "SHOULDERS", "STICK CLICKS", "STICK CLICKS", "SYSTEM", "SYSTEM", "LEFT STICK (KEYBOARD)", "LEFT STICK (KEYBOARD)", "LEFT STICK (KEYBOARD)", "LEFT STICK (KEYBOARD)", "RIGHT STICK (KEYBOARD)", "RIGHT STICK (KEYBOARD)", "RIGHT STICK (KEYBOARD)", "RIGHT STICK (KEYBOARD)" };

        /// <summary>
        /// Creates the next page and makes it the target of Current, GroupHeader and Register. Its
        /// description is kept in Tag for ShowPage's breadcrumb.
        /// </summary>
        Panel Page(string name, string description) {
            nav.Items.Add(name.ToUpperInvariant());
            pageNames.Add(name); pageSettings.Add(new List<Setting>());
            // A top-down, non-wrapping flow with AutoScroll makes each page one scrolling column
            // of rows.
            var page = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, Tag = description
            };
            page.Padding = new Padding(0, 0, 0, 20);
            // Flow children do not stretch, so each is widened to the page width less 8, with a
            // floor of 400.
            page.Resize += delegate {
                foreach (Control c in page.Controls) c.Width = Math.Max(400, page.ClientSize.Width - 8);
            };
            pages.Add(page); host.Controls.Add(page);
            return page;
        }
        /// <summary>
        /// This is always the most recently created page, which is why every builder adds its
        /// controls to the page from the latest Page call.
        /// </summary>
        FlowLayoutPanel Current { get { return (FlowLayoutPanel)pages[pages.Count - 1]; } }

        /// <summary>
        /// lastGroup is a form-level field, so a header is added only when the group differs from
        /// the last grouped row built, and a null group never adds one.
        /// </summary>
        string lastGroup;
        void GroupHeader(string group) {
            if (group == null || group == lastGroup) return;
            lastGroup = group;
            var label = new Label { Text = group, ForeColor = Theme.Accent, Font = Theme.Font(8f, FontStyle.Bold), Height = 34, TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, 6, 0, 0) };
            Current.Controls.Add(label);
        }

        /// <summary>
        /// Lays out one labelled row. The control sits on the right with an optional reset button,
        /// and the label and hint fill the left. A reset button appears only when a Setting is
        /// passed.
        /// </summary>
        Panel Row(string label, string hint, Control control, int controlWidth, Setting setting) {
            bool hasHint = hint != null && hint != "";
            // A hint needs 72 px for its second label; without one the row is 52 px and the title
            // is centred lower.
            var row = new Panel { Height = hasHint ? 72 : 52, Margin = new Padding(0), BackColor = Theme.Bg };
            var t = new Label { Text = label, ForeColor = Theme.Text, Font = Theme.Font(10.5f, FontStyle.Bold), AutoSize = false, Height = 22, Location = new Point(0, hasHint ? 10 : 15) };
            var h = new Label { Text = hint ?? "", ForeColor = Theme.Muted, Font = Theme.Font(8.75f), AutoSize = false, Height = 34, Location = new Point(0, 33), AutoEllipsis = true };
            var reset = new FlatButton("↺", false) { Size = new Size(30, 30), Tint = Theme.Panel2, Visible = setting != null };
            reset.Font = Theme.Font(11f);
            // The reset button writes "", which each control's Write treats as unset.
            if (setting != null) { reset.Click += delegate { setting.Write(""); }; new ToolTip().SetToolTip(reset, "Use the runtime default"); }
            row.Controls.Add(t); row.Controls.Add(h); row.Controls.Add(control); row.Controls.Add(reset);
            row.Resize += delegate {
                // The control keeps its requested width but leaves at least 260 px for the text.
                // For example, with row width 900 and controlWidth 380: w = 380, the control
                // starts at 900 − 380 − 40 = 480, the reset button at 868, and the label is 468
                // wide.
                int w = Math.Min(controlWidth, row.Width - 260);
                control.Width = w;
                control.Location = new Point(row.Width - w - (setting != null ? 40 : 0), (row.Height - control.Height) / 2);
                reset.Location = new Point(row.Width - 32, (row.Height - 30) / 2);
                t.Width = Math.Max(120, control.Left - 12);
                h.Width = t.Width;
            };
            // Draws a one-pixel separator along each row's bottom edge.
            row.Paint += delegate(object s, PaintEventArgs e) {
                using (var pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
            };
            Current.Controls.Add(row);
            return row;
        }

        /// <summary>
        /// Creates the Setting, loads its current value and attaches it to both all and the newest
        /// page's list. Original is set only when section.key exists in the document.
        /// </summary>
        Setting Register(OptionsDocument doc, string section, string key, string label, string hint, bool quoted) {
            var s = new Setting { Doc = doc, Section = section, Key = key, Label = label, Hint = hint, Quoted = quoted };
            string raw;
            if (doc.Values().TryGetValue(section + "." + key, out raw)) s.Original = Decode(doc, raw);
            all.Add(s); pageSettings[pageSettings.Count - 1].Add(s);
            return s;
        }

        /// <summary>
        /// Turns a stored value into display text. In TOML, a quoted string is unescaped and
        /// anything else loses a trailing # comment; in INI, text from the first " ;" on is
        /// dropped.
        /// </summary>
        static string Decode(OptionsDocument doc, string raw) {
            string v = (raw ?? "").Trim();
            if (doc.Toml) {
                // Scans for the first double quote not preceded by a backslash, then unescapes \\
                // and \". For example, "C:\\bios.bin" becomes C:\bios.bin, and an unterminated
                // string keeps everything after the opening quote.
                if (v.StartsWith("\"")) {
                    int i = 1;
                    while (i < v.Length && (v[i] != '"' || v[i - 1] == '\\')) i++;
                    return v.Substring(1, Math.Max(0, i - 1)).Replace("\\\\", "\\").Replace("\\\"", "\"");
                }
                // For example, 2 # scale becomes 2.
                int hash = v.IndexOf('#'); if (hash >= 0) v = v.Substring(0, hash).Trim();
                return v;
            } else {
                // Only a semicolon preceded by a space counts, so Tab ; hold becomes Tab while a;b
                // is kept whole.
                int comment = v.IndexOf(" ;", StringComparison.Ordinal); if (comment > 0) v = v.Substring(0, comment).Trim();
                return v;
            }
        }

        /// <summary>
        /// Registers a two-state switch with a third, unset state. While no value is explicit the
        /// switch shows runtimeDefault with a DEFAULT tag and Read returns "".
        /// </summary>
        void Toggle(OptionsDocument doc, string section, string key, string label, string hint, bool runtimeDefault) {
            var s = Register(doc, section, key, label, hint, false);
            var sw = new ToggleSwitch();
            var tag = new Label { Text = "DEFAULT", ForeColor = Theme.Faint, Font = Theme.Font(7.5f, FontStyle.Bold), AutoSize = true };
            var holder = new Panel { Size = new Size(150, 30) };
            holder.Controls.Add(tag); holder.Controls.Add(sw);
            sw.Location = new Point(98, 1); tag.Location = new Point(40, 9);
            // explicitValue records whether the user or the file chose a value. loading stops
            // programmatic changes from counting as a user choice.
            bool explicitValue = false; bool loading = false;
            Action<string> apply = delegate(string v) {
                loading = true;
                explicitValue = v != "";
                // Only the exact text "true" shows as on. Any other non-empty value shows as off
                // but still counts as explicit.
                sw.Checked = v == "" ? runtimeDefault : (v == "true");
                tag.Visible = !explicitValue;
                loading = false;
            };
            // The first user flip makes the value explicit and hides the tag. After that the row
            // writes "true" or "false" until reset.
            sw.ValueChanged += delegate { if (loading) return; explicitValue = true; tag.Visible = false; };
            s.Read = delegate { return explicitValue ? (sw.Checked ? "true" : "false") : ""; };
            s.Write = apply; apply(s.Original);
            Row(label, hint, holder, 150, s);
        }

        /// <summary>
        /// A tri-state Default/On/Off control. Default is the "" code, so Row gets no reset button.
        /// </summary>
        void Tri(OptionsDocument doc, string section, string key, string label, string hint) {
            var s = Register(doc, section, key, label, hint, false);
            // The codes line up with the captions by index: "" is DEFAULT, "true" is ON, "false"
            // is OFF.
            var seg = new Segmented(new string[] { "", "true", "false" }, new string[] { "DEFAULT", "ON", "OFF" });
            seg.Width = seg.PreferredWidth;
            s.Read = delegate { return seg.Value; };
            s.Write = delegate(string v) { seg.Value = v; };
            seg.Value = s.Original;
            Row(label, hint, seg, seg.PreferredWidth, null);
        }

        /// <summary>
        /// A segmented choice with a DEFAULT segment prepended. The optional alias arrays pair by
        /// index and translate stored spellings into listed values.
        /// </summary>
        void Choice(OptionsDocument doc, string section, string key, string label, string hint, string[] values, string[] labels, string[] aliasFrom = null, string[] aliasTo = null) {
            // Values are quoted when the first listed value is not numeric. So renderer saves as
            // "opengl" while fullscreen saves as bare 0.
            var s = Register(doc, section, key, label, hint, !IsNumeric(values[0]));
            // Prepending "" at index 0 shifts every caller value right by one. For example,
            // "opengl" becomes code 1 and "DEFAULT" is code 0.
            var codes = new string[values.Length + 1]; var names = new string[labels.Length + 1];
            codes[0] = ""; names[0] = "DEFAULT";
            values.CopyTo(codes, 1); labels.CopyTo(names, 1);
            var seg = new Segmented(codes, names);
            seg.Width = seg.PreferredWidth;
            Func<string, string> canonical = delegate(string x) {
                if (aliasFrom != null) {
                    int i = Array.IndexOf(aliasFrom, x);
                    if (i >= 0) return aliasTo[i];
                }
                return x;
            };
            // Original is stored in canonical form too, so an aliased value in the file is not
            // rewritten unless the user changes it.
            s.Original = canonical(s.Original);
            s.Read = delegate { return seg.Value; };
            s.Write = delegate(string x) { seg.Value = canonical(x); };
            seg.Value = s.Original;
            Row(label, hint, seg, seg.PreferredWidth, null);
        }

        /// <summary>
        /// Registers a slider whose unset state shows runtimeDefault with a DEFAULT prefix and
        /// reads as "". Values are parsed and written with the invariant culture.
        /// </summary>
        void Range(OptionsDocument doc, string section, string key, string label, string hint, double min, double max, double step, int decimals, string suffix, double runtimeDefault) {
            var s = Register(doc, section, key, label, hint, false);
            var sl = new Slider(min, max, step, decimals) { Suffix = suffix, Width = 360 };
            bool explicitValue = false; bool loading = false;
            // The format keeps up to decimals places. With decimals 2, 0.5 shows as "0.5" and 0.55
            // as "0.55", prefixed with "DEFAULT  " while not explicit.
            sl.Formatter = delegate(double d) {
                string text = d.ToString(decimals == 0 ? "0" : ("0." + new string('#', decimals)), System.Globalization.CultureInfo.InvariantCulture) + suffix;
                return explicitValue ? text : "DEFAULT  " + text;
            };
            Action<string> apply = delegate(string v) {
                loading = true;
                // A value that is not a number is treated as unset, so the slider shows
                // runtimeDefault and Read returns "".
                double parsed; explicitValue = v != "" && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed);
                sl.Value = explicitValue ? double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : runtimeDefault;
                sl.Invalidate();
                loading = false;
            };
            // Any user move after loading makes the value explicit, even if it lands on the
            // default number.
            sl.ValueChanged += delegate { if (!loading) explicitValue = true; };
            s.Read = delegate { return explicitValue ? sl.Value.ToString(decimals == 0 ? "0" : ("0." + new string('#', decimals)), System.Globalization.CultureInfo.InvariantCulture) : ""; };
            s.Write = apply; apply(s.Original);
            // Save calls this on the text from Read, and the resulting message names the label,
            // for example "Master volume must be between 0 and 100.".
            s.Validate = delegate(string v) {
                if (v != "") {
                    double d; if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d < min || d > max)
                        throw new FormatException(label + " must be between " + min + " and " + max + ".");
                }
            };
            Row(label, hint, sl, 380, s);
        }

        /// <summary>
        /// Registers a picker over a fixed code list, first adding a group header if the group
        /// changed.
        /// </summary>
        void Pick(OptionsDocument doc, string section, string key, string label, string hint, string[] values, string[] labels, string group = null, int columns = 3) {
            GroupHeader(group);
            var s = Register(doc, section, key, label, hint, true);
            // When "" is one of the codes, the picker itself offers DEFAULT and no reset button is
            // needed. Otherwise the placeholder is NONE and Row gets a reset button that writes
            // "".
            bool hasDefault = Array.IndexOf(values, "") >= 0;
            var p = new Picker(values, labels) { Width = 240, Columns = columns, Placeholder = hasDefault ? "DEFAULT" : "NONE" };
            s.Read = delegate { return p.Value; };
            s.Write = delegate(string v) { p.Value = v; };
            p.Value = s.Original;
            Row(label, hint ?? "", p, 240, hasDefault ? null : s);
        }

        /// <summary>
        /// A free text setting. Leading and trailing spaces are dropped on read, so a blank box
        /// reads as "" (unset).
        /// </summary>
        void TextRow(OptionsDocument doc, string section, string key, string label, string hint, bool quoted) {
            var s = Register(doc, section, key, label, hint, quoted);
            var box = new DarkTextBox { Width = 300 };
            s.Read = delegate { return box.Text.Trim(); };
            s.Write = delegate(string v) { box.Text = v; };
            box.Text = s.Original;
            Row(label, hint, box, 300, null);
        }

        /// <summary>
        /// A text path plus a file browser. Both are quoted, so backslashes are escaped by Encode.
        /// </summary>
        void PathRow(OptionsDocument doc, string section, string key, string label, string hint) {
            var s = Register(doc, section, key, label, hint, true);
            var panel = new Panel { Size = new Size(420, 30) };
            var box = new DarkTextBox { Width = 320, Location = new Point(0, 2) };
            var browse = new FlatButton("BROWSE", false) { Size = new Size(90, 30), Location = new Point(330, 0), Tint = Theme.Panel2 };
            browse.Click += delegate {
                // CheckFileExists is off so a card file that does not exist yet can be named.
                using (var dialog = new OpenFileDialog { CheckFileExists = false, Title = label }) {
                    // A malformed path in the box can make GetDirectoryName throw. It is ignored
                    // so the dialog still opens.
                    try { if (box.Text != "") dialog.InitialDirectory = Path.GetDirectoryName(box.Text); } catch { }
                    if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
                }
            };
            panel.Controls.Add(box); panel.Controls.Add(browse);
            s.Read = delegate { return box.Text.Trim(); };
            s.Write = delegate(string v) { box.Text = v; };
            box.Text = s.Original;
            Row(label, hint, panel, 420, null);
        }

        /// <summary>
        /// Registers two KeyChips stored as one comma-separated value such as "Alt+Return, Ctrl+F".
        /// Key bindings use placeholder NONE, shortcuts DEFAULT.
        /// </summary>
        void KeyPair(OptionsDocument doc, string section, string key, string label, string group, bool modifiers = false, string hint = "") {
            GroupHeader(group);
            var s = Register(doc, section, key, label, hint, false);
            var panel = new Panel { Size = new Size(330, 32) };
            var primary = new KeyChip { Modifiers = modifiers, Width = 160, Location = new Point(0, 0), Placeholder = modifiers ? "DEFAULT" : "NONE" };
            var alt = new KeyChip { Modifiers = modifiers, Width = 160, Location = new Point(170, 0), Placeholder = "+ ALT" };
            panel.Controls.Add(primary); panel.Controls.Add(alt);
            // The primary and alternate keys are joined with ", ". If only one is set, that key is
            // written alone.
            s.Read = delegate {
                string first = primary.Value, second = alt.Value;
                // With both chips empty, key bindings save as "None", an explicit unbinding.
                // Shortcuts save as "", which leaves them unset.
                if (first == "" && second == "") return modifiers ? "" : "None";
                if (first == "") return second; if (second == "") return first;
                return first + ", " + second;
            };
            // Splits at commas and uses the first two parts, so "Tab, F9" fills both chips. A
            // "none" in either part, in any case, clears that chip.
            s.Write = delegate(string v) {
                string[] parts = (v ?? "").Split(','); string first = parts.Length > 0 ? parts[0].Trim() : ""; string second = parts.Length > 1 ? parts[1].Trim() : "";
                if (string.Equals(first, "none", StringComparison.OrdinalIgnoreCase)) first = "";
                if (string.Equals(second, "none", StringComparison.OrdinalIgnoreCase)) second = "";
                primary.Value = first; alt.Value = second;
            };
            s.Write(s.Original);
            Row(label, hint, panel, 330, null);
        }

        /// <summary>
        /// Adds the Keyboard page's preset buttons. Each preset button is enabled only if its file
        /// existed when the form was built.
        /// </summary>
        void KeyPresetBar(OptionsDocument keybinds) {
            var bar = new Panel { Height = 48, BackColor = Theme.Bg };
            var wasd = new FlatButton("WASD PRESET", false) { Size = new Size(150, 34), Location = new Point(0, 6) };
            var original = new FlatButton("ORIGINAL KEYS", false) { Size = new Size(150, 34), Location = new Point(160, 6) };
            var clear = new FlatButton("UNBIND ALL", false) { Size = new Size(130, 34), Location = new Point(320, 6), Danger = true };
            var wasdPath = Path.Combine(gameDirectory, "keyboard-preset.ini");
            var originalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets", "original.ini");
            // The WASD preset is per game; the original-keys preset comes from the application's
            // presets folder.
            wasd.Enabled = File.Exists(wasdPath); original.Enabled = File.Exists(originalPath);
            wasd.Click += delegate { ApplyPreset(wasdPath); };
            original.Click += delegate { ApplyPreset(originalPath); };
            // This runs while the Keyboard page is the newest page, so the last entry of
            // pageSettings is this page's list; it is taken now, as later pages follow before a
            // click. Cleared chips then save as None, as noted for KeyPair.
            var keyboard = pageSettings[pageSettings.Count - 1];
            clear.Click += delegate { foreach (var setting in keyboard) if (setting.Doc == keybinds) setting.Write(""); };
            bar.Controls.Add(wasd); bar.Controls.Add(original); bar.Controls.Add(clear);
            Current.Controls.Add(bar);
        }

        /// <summary>
        /// Loads a preset INI and writes each matching value into the player1 settings. Settings
        /// whose Id is not among the preset's keys keep their current value.
        /// </summary>
        void ApplyPreset(string path) {
            var doc = new OptionsDocument(path, false);
            var values = doc.Values();
            // The preset only changes controls. Nothing reaches keybinds.ini until Save.
            foreach (var setting in all) if (setting.Section == "player1") {
                string value; if (values.TryGetValue(setting.Id, out value)) setting.Write(value);
            }
        }

        /// <summary>
        /// The editor shows game.toml's Original text, and Save writes the whole text back when it
        /// differs.
        /// </summary>
        void AdvancedEditor(string path) {
            advancedDoc = new OptionsDocument(path, true);
            advanced = new DarkTextBox { Multiline = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10f), Text = advancedDoc.Original, Height = 520 };
            var warn = new Label { Text = "This editor changes game.toml only. Runtime preferences live in settings.toml next to the runtime and are managed by the other pages; a legacy geometry_correction key there is surfaced on the Display page so it can be removed.", ForeColor = Theme.Warn, Font = Theme.Font(8.75f), Height = 40, Margin = new Padding(0, 0, 0, 6) };
            Current.Controls.Add(warn);
            Current.Controls.Add(advanced);
            // The editor grows with the page but never below 300 px.
            Current.Resize += delegate { advanced.Height = Math.Max(300, Current.ClientSize.Height - warn.Height - 40); };
        }

        /// <summary>
        /// Checks whether a value parses as a number with the invariant culture. Choice uses it to
        /// decide quoting and Encode to decide whether to write a bare number.
        /// </summary>
        static bool IsNumeric(string v) { double ignored; return double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ignored); }
        /// <summary>
        /// Shows one page and hides the rest. An out-of-range index hides them all and leaves the
        /// title unchanged.
        /// </summary>
        void ShowPage(int index) {
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
            if (index >= 0 && index < pages.Count) {
                title.Text = pageNames[index].ToUpperInvariant();
                crumb.Text = (string)pages[index].Tag;
                // The title auto-sizes, so its Right edge follows the page name and the breadcrumb
                // sits after it.
                crumb.Location = new Point(title.Right + 18, title.Top + 18);
                // Children are widened here too, because a page's Resize may have run while it was
                // hidden or empty.
                foreach (Control c in pages[index].Controls)
                    c.Width = Math.Max(400, pages[index].ClientSize.Width - 8);
            }
        }
        /// <summary>
        /// Returns every setting on the page to unset. Nothing is saved until Save runs.
        /// </summary>
        void ResetPage(int index) {
            if (index < 0 || index >= pageSettings.Count) return;
            // The Keyboard page resets to the original-keys preset when that file exists.
            // Otherwise its chips are cleared and save as "None".
            if (pageNames[index] == "Keyboard") {
                var original = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets", "original.ini");
                if (File.Exists(original)) { ApplyPreset(original); return; }
            }
            foreach (var setting in pageSettings[index]) setting.Write("");
        }
        /// <summary>
        /// Ctrl+S performs the same save, close and error handling as the Save button.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Control && e.KeyCode == Keys.S) {
                e.Handled = true;
                try { Save(); DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Options not saved", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// PageCount, PageName, SelectPage, SetValue, GetValue and SetAdvancedText let callers
        /// drive the form by page index and setting Id.
        /// </summary>
        public int PageCount { get { return pages.Count; } }
        public string PageName(int i) { return pageNames[i]; }
        /// <summary>
        /// Sets the nav selection and shows the page directly as well. Showing a page twice gives
        /// the same result.
        /// </summary>
        public void SelectPage(int i) { nav.SelectedIndex = i; ShowPage(i); }
        /// <summary>
        /// Writes to the first Setting with that Id and returns false when none matches. GetValue
        /// returns null in the same case.
        /// </summary>
        public bool SetValue(string id, string value) { foreach (var s in all) if (s.Id == id) { s.Write(value); return true; } return false; }
        public string GetValue(string id) { foreach (var s in all) if (s.Id == id) return s.Read(); return null; }
        public void SetAdvancedText(string text) { advanced.Text = text; }

        /// <summary>
        /// Every setting is read and validated before any file is written. A FormatException
        /// therefore leaves every document untouched.
        /// </summary>
        public void Save() {
            var changed = new Dictionary<OptionsDocument, string>();
            foreach (var setting in all) {
                string value = setting.Read() ?? "";
                // Stored values must fit on one line.
                if (value.Contains("\n") || value.Contains("\r")) throw new FormatException("Enter a single value for " + setting.Label + ".");
                if (setting.Validate != null) setting.Validate(value);
                // Unchanged values are skipped, so documents with no edits are never rewritten.
                if (value == setting.Original) continue;
                // Edits to the same document chain through changed: each Put starts from the text
                // produced by the previous one, so every change in that document is kept.
                string source; if (!changed.TryGetValue(setting.Doc, out source)) source = setting.Doc.Original;
                // An empty value reaches Put as null rather than an encoded empty string.
                string encoded = value == "" ? null : Encode(setting, value);
                changed[setting.Doc] = OptionsDocument.Put(source, setting.Section, setting.Key, encoded);
            }
            // game.toml replaces the whole text when it differs from what was loaded.
            if (advancedDoc != null && advanced.Text != advancedDoc.Original) changed[advancedDoc] = advanced.Text;
            foreach (var pair in changed) pair.Key.Save(pair.Value);
            // The saved values become the new baseline, so an immediate second Save finds no keyed
            // changes.
            foreach (var setting in all) setting.Original = setting.Read() ?? "";
        }

        /// <summary>
        /// Formats a value for its document. INI values are written raw; TOML values may be bare
        /// booleans, bare numbers or escaped quoted strings.
        /// </summary>
        static string Encode(Setting s, string value) {
            if (!s.Doc.Toml) return value;
            // Booleans are bare even for quoted settings.
            if (value == "true" || value == "false") return value;
            if (!s.Quoted && IsNumeric(value)) {
                // Forces at least one decimal place on this key: "1" is written as 1.0 and "0.35"
                // stays 0.35.
                if (s.Key == "scanline_strength") return double.Parse(value, System.Globalization.CultureInfo.InvariantCulture).ToString("0.0############", System.Globalization.CultureInfo.InvariantCulture);
                return value;
            }
            // Everything else is quoted with backslashes and quotes escaped. For example, C:\a"b
            // becomes "C:\\a\"b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
