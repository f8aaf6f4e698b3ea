/*
 * Exercises OptionsForm and OptionsDocument on files in a temporary game folder. Values are
 * addressed as "section.key", with a leading dot for keys outside any section. The form routes
 * keys to separate files: settings.toml, collection.ini, config.ini, keybinds.ini,
 * mouse-controls.ini and game.toml. Save checks the values first and throws FormatException before
 * any file changes. Where it writes, it keeps comments, order and unknown keys, and files with
 * nothing to change stay as they were. OptionsDocument.Put and Values are also tested on their own
 * as line-level edit and read operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DieHardCollection.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Holds a comment above the first section, a comment inside it, an unknown key and a blank
        /// line before [audio], all of which a save must keep in place.
        /// </summary>
        const string Settings = "# runtime preferences\n[video]\n# kept\nrenderer = \"opengl\"\nunknown_key = 5\n\n[audio]\nfrequency = 44100\n";

        /// <summary>
        /// The window as CollectionForm opens it for an edition without a built runtime.
        /// </summary>
        static OptionsForm Open(TempCollection c, string id = "dht")
        {
            // Settings files are found in the build folder passed here, while game.toml and
            // mouse-controls.ini sit in the game folder itself.
            return new OptionsForm(c.Game(id), Path.Combine(c.Game(id), "build"), "DIE HARD TRILOGY", id);
        }

        static string Read(TempCollection c, string relative)
        {
            string path = Path.Combine(c.Game("dht"), relative);
            // Returning null for a missing file lets tests tell a file that was never written from
            // an empty one.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            // Searches depth-first in Controls order: each child is checked, then searched, before
            // its next sibling, so the first match in that order wins. Returns null if nothing
            // matches.
            foreach (Control child in root.Controls)
            {
                if (child is T && match((T)child)) return (T)child;
                T found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        static void Click(Control root, string text) { Find<FlatButton>(root, b => b.Text == text).PerformClick(); }

        [Fact]
        public void SaveWritesOnlyTheChangedKeys()
        {
            using (var c = new TempCollection())
            {
                c.Write("games/dht/build/settings.toml", Settings);
                c.Write("games/dht/build/keybinds.ini", "; player one\n[player1]\nup = Up\n");
                c.Write("games/dht/game.toml", "id = \"dht\"\n[boot]\nentry = 0x80010000\n");
                using (var form = Open(c))
                {
                    // The page names come in tab order, and every page is then selected once
                    // before any value is read.
                    var pages = Enumerable.Range(0, form.PageCount).Select(form.PageName).ToArray();
                    Assert.Equal(new[] { "Display", "Audio", "Assists", "Keyboard", "Gamepad", "Mouse", "Shortcuts", "System", "Advanced" }, pages);
                    for (int i = 0; i < form.PageCount; i++) form.SelectPage(i);
                    Assert.Equal("opengl", form.GetValue("video.renderer"));
                    // No mouse file exists, yet .left_action reads "fire", so keys that were never
                    // saved still show a default.
                    Assert.Equal("fire", form.GetValue(".left_action"));
                    // An unknown key gives null rather than "".
                    Assert.Null(form.GetValue("video.nothing"));

                    // SetValue returns true for a key the form knows.
                    Assert.True(form.SetValue("video.renderer", "software"));
                    form.SetValue("video.adaptive_view", "true");
                    form.SetValue("audio.volume", "80");
                    form.SetValue(".left_action", "grenade");
                    form.SetValue("player1.cross", "Space, Mouse1");
                    form.SetValue("KeyMap.Fullscreen", "Ctrl+F");
                    form.Save();
                    // The changed key is rewritten in place and the new key is appended at the end
                    // of its section. The comments, the unknown key and the blank line all
                    // survive.
                    Assert.Equal("# runtime preferences\n[video]\n# kept\nrenderer = \"software\"\nunknown_key = 5\nadaptive_view = true\n\n[audio]\nfrequency = 44100\n", Read(c, "build/settings.toml"));
                    // audio.volume goes to collection.ini instead of settings.toml, and KeyMap
                    // keys go to config.ini. Each file holds just those keys.
                    Assert.Equal("[audio]\nvolume = 80\n", Read(c, "build/collection.ini"));
                    Assert.Equal("[KeyMap]\nFullscreen = Ctrl+F\n", Read(c, "build/config.ini"));
                    // The mouse file is written whole, with every mouse key in a fixed order, not
                    // just the changed one.
                    Assert.Equal("enabled = true\ninvert_y = false\nswap_wheel = false\nleft_action = grenade\nright_action = reload\nwheel_up_action = rocket\nwheel_down_action = grenade\n", Read(c, "mouse-controls.ini"));
                    string keys = Read(c, "build/keybinds.ini");
                    // Keybinds keep their comment and existing lines, and bindings the file lacked
                    // are added as None.
                    Assert.StartsWith("; player one\n[player1]\nup = Up\ndown = None\n", keys);
                    Assert.Contains("\ncross = Space, Mouse1\n", keys);
                    // game.toml stays untouched and input.ini is never created, since nothing
                    // changed for them.
                    Assert.Equal("id = \"dht\"\n[boot]\nentry = 0x80010000\n", Read(c, "game.toml"));
                    Assert.False(File.Exists(Path.Combine(c.Game("dht"), "build", "input.ini")));

                    // A second save starts from what the first one wrote.
                    form.SetValue("video.renderer", "opengl");
                    // An empty value removes the key but leaves the section header behind.
                    form.SetValue("audio.volume", "");
                    // The advanced text replaces game.toml exactly as given.
                    form.SetAdvancedText("id = \"dht\"\n");
                    form.Save();
                    Assert.Equal("# runtime preferences\n[video]\n# kept\nrenderer = \"opengl\"\nunknown_key = 5\nadaptive_view = true\n\n[audio]\nfrequency = 44100\n", Read(c, "build/settings.toml"));
                    Assert.Equal("[audio]\n", Read(c, "build/collection.ini"));
                    Assert.Equal("id = \"dht\"\n", Read(c, "game.toml"));
                }
            }
        }

        [Fact]
        public void ValuesAreEncodedForTomlAndDecodedBack()
        {
            using (var c = new TempCollection())
            {
                // The renderer value is quoted with an escaped quote inside, and both lines carry
                // a trailing comment.
                c.Write("games/dht/build/settings.toml", "[video]\nrenderer = \"soft\\\"ware\" # note\nsupersampling = 2 # note\n");
                using (var form = Open(c))
                {
                    // Reading strips the quotes, unescapes the value and drops the trailing
                    // comment.
                    Assert.Equal("soft\"ware", form.GetValue("video.renderer"));
                    Assert.Equal("2", form.GetValue("video.supersampling"));
                    form.SetValue("video.supersampling", "3");
                    form.SetValue("video.scanline_strength", "1");
                    form.SetValue("audio.frequency", "48000");
                    form.SetValue("video.rewind", "false");
                    form.SetValue("bios.path", "C:\\bios\\\"a\".bin");
                    form.Save();
                }
                // The untouched renderer line keeps its comment, while the rewritten supersampling
                // line loses it. Scanline strength "1" is written as 1.0, frequency and rewind
                // stay bare, and the path is quoted with its backslashes and quotes escaped. New
                // sections go at the end after a blank line.
                Assert.Equal("[video]\nrenderer = \"soft\\\"ware\" # note\nsupersampling = 3\nscanline_strength = 1.0\nrewind = false\n\n" +
                    "[audio]\nfrequency = 48000\n\n[bios]\npath = \"C:\\\\bios\\\\\\\"a\\\".bin\"\n", Read(c, "build/settings.toml"));
            }
        }

        [Fact]
        public void InvalidValuesStopTheSaveBeforeAnyFileChanges()
        {
            using (var c = new TempCollection())
            {
                // The width already in the file is out of range and is never edited here, yet Save
                // still checks it.
                string settings = "[video]\nwindow_width = 99999\n";
                c.Write("games/dht/build/settings.toml", settings);
                using (var form = Open(c))
                {
                    form.SetValue("audio.volume", "50");
                    form.SetValue("video.renderer", "software");
                    var refused = Assert.Throws<FormatException>(() => form.Save());
                    // The message names the field and its allowed range.
                    Assert.Equal("Window width must be between 640 and 3840.", refused.Message);
                    form.SetValue("video.window_width", "1920");
                    // With the width corrected, a line break inside a value is refused as well.
                    form.SetValue("localization.language", "en\nfr");
                    Assert.Throws<FormatException>(() => form.Save());
                }
                // Neither failed save wrote anything: settings.toml is unchanged and
                // collection.ini was never created.
                Assert.Equal(settings, Read(c, "build/settings.toml"));
                Assert.Null(Read(c, "build/collection.ini"));
            }
        }

        [Fact]
        public void PresetsAndResetsRewriteTheBindings()
        {
            using (var c = new TempCollection())
            {
                // alien has its own bindings file and a keyboard preset that sets only up and
                // down.
                c.Write("games/alien/build/keybinds.ini", "[player1]\nup = Up\ncross = X\n");
                c.Write("games/alien/keyboard-preset.ini", "[player1]\nup = W\ndown = S\n");
                using (var form = Open(c, "alien"))
                {
                    // The preset overwrites only the keys it names, so cross keeps X.
                    Click(form, "WASD PRESET");
                    Assert.Equal("W", form.GetValue("player1.up"));
                    Assert.Equal("X", form.GetValue("player1.cross"));
                    Click(form, "UNBIND ALL");
                    Assert.Equal("None", form.GetValue("player1.up"));
                    Click(form, "ORIGINAL KEYS");
                    Assert.Equal("Up", form.GetValue("player1.up"));
                    form.SetValue("player1.up", "");
                    form.SelectPage(3);
                    // On page 3 the reset fills in every binding on the page, including rs_right,
                    // which no file here sets.
                    Click(form, "RESET THIS PAGE");
                    Assert.Equal("Up", form.GetValue("player1.up"));
                    Assert.Equal("Keypad 6", form.GetValue("player1.rs_right"));

                    form.SetValue("video.renderer", "software");
                    form.SetValue("video.window_width", "1920");
                    form.SelectPage(0);
                    // On page 0 the reset clears the values to "", unlike the key page, which
                    // writes bindings back.
                    Click(form, "RESET THIS PAGE");
                    Assert.Equal("", form.GetValue("video.renderer"));
                    Assert.Equal("", form.GetValue("video.window_width"));

                    form.SetValue(".sensitivity_x", "2.5");
                    Panel row = Find<Panel>(form, p => p.Controls.OfType<Label>().Any(l => l.Text == "Horizontal sensitivity"));
                    // The ↺ button in a setting's row resets only that setting. The row is found
                    // as the Panel that holds its label.
                    Find<FlatButton>(row, b => b.Text == "↺").PerformClick();
                    Assert.Equal("", form.GetValue(".sensitivity_x"));
                }
            }
        }

        [Fact]
        public void AMouseButtonBindsOnItsPressAndItsReleaseIsNoClick()
        {
            using (var c = new TempCollection())
            using (var form = Open(c))
            {
                form.SelectPage(3);
                // Takes the first chip that is not a modifier chip.
                KeyChip chip = Find<KeyChip>(form, k => !k.Modifiers);
                // Pressed and released over the × area, as WinForms raises it.
                var left = new MouseEventArgs(MouseButtons.Left, 1, chip.Width - 5, 5, 0);
                // Capture must begin before the events. The protected handlers are invoked in the
                // order WinForms raises them: the press binds Mouse1 and ends capture, so the
                // following click over × does not clear the binding.
                chip.BeginCapture();
                foreach (string handler in new[] { "OnMouseDown", "OnMouseClick" })
                    typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chip, new object[] { left });
                Assert.Equal("Mouse1", chip.Value);
                Assert.False(FormDriver.Field<bool>(chip, "capturing"));
            }
        }

        [Fact]
        public void PutReplacesAddsAndRemovesSingleLines()
        {
            // The text has a top-level key, comment lines of both kinds and blank lines between
            // sections.
            string text = "# top\ntop = 1\n\n[video]\n; note\nrenderer = \"opengl\"\n\n[audio]\nvolume = 5\n";
            Assert.Equal("# top\ntop = 1\n\n[video]\n; note\nrenderer = \"software\"\n\n[audio]\nvolume = 5\n", OptionsDocument.Put(text, "video", "renderer", "\"software\""));
            // A new key goes after the last key of its section, before the blank line.
            Assert.Equal("# top\ntop = 1\n\n[video]\n; note\nrenderer = \"opengl\"\nvsync = \"on\"\n\n[audio]\nvolume = 5\n", OptionsDocument.Put(text, "video", "vsync", "\"on\""));
            // A missing section is appended after a blank line.
            Assert.Equal(text + "\n[bios]\npath = \"x\"\n", OptionsDocument.Put(text, "bios", "path", "\"x\""));
            // An empty section name means top level: the key goes after the existing top key,
            // before the first header.
            Assert.Equal("# top\ntop = 1\nenabled = true\n\n[video]\n; note\nrenderer = \"opengl\"\n\n[audio]\nvolume = 5\n", OptionsDocument.Put(text, "", "enabled", "true"));
            // Null removes the line, and removing a key that is not there leaves the text
            // unchanged.
            Assert.Equal("# top\ntop = 1\n\n[video]\n; note\nrenderer = \"opengl\"\n\n[audio]\n", OptionsDocument.Put(text, "audio", "volume", null));
            Assert.Equal(text, OptionsDocument.Put(text, "audio", "missing", null));
            // CRLF endings are kept for both replaced and added lines.
            Assert.Equal("[a]\r\nx = 2\r\ny = 3\r\n", OptionsDocument.Put(OptionsDocument.Put("[a]\r\nx = 1\r\n", "a", "x", "2"), "a", "y", "3"));
            // Empty text gets a bare key, or a header plus the key.
            Assert.Equal("k = v\n", OptionsDocument.Put("", "", "k", "v"));
            Assert.Equal("[s]\nk = v\n", OptionsDocument.Put("", "s", "k", "v"));
        }

        [Fact]
        public void ValuesReadSectionsAndSkipComments()
        {
            using (var c = new TempCollection())
            {
                // The file holds an indented ';' comment, a value containing '=', a line without
                // '=' and spaces inside brackets.
                string path = c.Write("doc.ini", "enabled = true\n# hidden = 1\n[video]\n  ; off = 1\nrenderer =  a = b  \nno separator\n[ audio ]\nvolume=5\n");
                var values = new OptionsDocument(path, false).Values();
                // Keys are built as section.key, with an empty section before the first header.
                // Only the first '=' splits the line, and the value is trimmed. Comment lines and
                // lines without a separator are dropped, and section names are trimmed.
                Assert.Equal(new Dictionary<string, string> { { ".enabled", "true" }, { "video.renderer", "a = b" }, { "audio.volume", "5" } }, values);
                // A missing file, even in a missing folder, reads as empty original text rather
                // than failing.
                Assert.Equal("", new OptionsDocument(Path.Combine(c.Root, "missing", "x.ini"), false).Original);
            }
        }
    }
}
