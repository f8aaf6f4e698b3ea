using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DieHardCollection.Tests
{
    public class ImportTests
    {
        static List<string> Run(TempCollection c)
        {
            var log = new List<string>();
            DiscImporter.Run(c.Root, DiscCatalog.GameIds, log.Add, (f, s) => { }, CancellationToken.None);
            return log;
        }

        /// <summary>
        /// A raw cue/bin disc with the given boot executable, and its edition made playable with
        /// the disc's CRC as the known one.
        /// </summary>
        static string CueBin(TempCollection c, string folder, string name, string boot, string id)
        {
            string bin = c.Write(Path.Combine(folder, name + ".bin"), Images.Raw(Images.Iso(boot)));
            string cue = c.Write(Path.Combine(folder, name + ".cue"), Images.Cue(name + ".bin"));
            if (id != null) c.Playable(id, Images.Crc(bin));
            return cue;
        }

        [Fact]
        public void CueAndBinIsRegisteredInPlace()
        {
            using (var c = new TempCollection())
            {
                // A cue sheet may name its track without quotes.
                string cue = CueBin(c, "discs", "DieHard", "SLUS_001.19", "dht");
                File.WriteAllText(cue, File.ReadAllText(cue).Replace("\"", ""));
                var log = Run(c);
                Assert.Equal(new[] { "1 image found.", "DieHard.cue: registered for Die Hard Trilogy (USA) (SLUS-00119). Matches the reference dump; CD audio tracks are missing." }, log);
                Assert.Equal(cue, DiscImporter.SourceFor(c.Game("dht")));
                Assert.True(File.Exists(Path.Combine(c.Game("dht"), "disc", "SLUS_001.19")));
                var reg = DiscRegistration.Load(c.Game("dht"));
                Assert.Equal("SLUS-00119", reg.Serial);
                Assert.Equal("cue", reg.Kind);
                Assert.True(reg.Verified);
            }
        }

        [Fact]
        public void PackagesAreUnpackedIntoTheGameFolder()
        {
            using (var c = new TempCollection())
            {
                byte[] raw = Images.Raw(Images.Iso("SLUS_001.19"));
                string bin = c.Write("reference.bin", raw);
                c.Playable("dht", Images.Crc(bin));
                File.Delete(bin);
                c.Write("discs/game.pbp", Images.Pbp(raw, "SLUS00119"));
                c.Write("discs/locked.pbp", Images.Pbp(raw, "SLUS00119", true));
                var log = Run(c);
                Assert.Contains("locked.pbp: failed — This package is encrypted (PGD); only unencrypted packages can be unpacked", log);
                Assert.Contains("game.pbp: registered for Die Hard Trilogy (USA) (SLUS-00119). Matches the reference dump; CD audio tracks are missing.", log);
                string source = DiscImporter.SourceFor(c.Game("dht"));
                Assert.StartsWith(Path.Combine(c.Game("dht"), "disc", "import-"), source);
                Assert.Equal(raw, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(source), "game.bin")));
                Assert.Empty(Directory.GetDirectories(c.Game("dht"), ".disc-import-*"));
            }
        }

        [Fact]
        public void ZipArchivesAndSplitTrackSetsAreRegistered()
        {
            using (var c = new TempCollection())
            {
                CueBin(c, "packed", "Die Hard", "SLUS_001.19", "dht");
                Directory.CreateDirectory(Path.Combine(c.Root, "discs"));
                ZipFile.CreateFromDirectory(Path.Combine(c.Root, "packed"), Path.Combine(c.Root, "discs", "Die Hard.zip"));
                Directory.Delete(Path.Combine(c.Root, "packed"), true);
                string track1 = c.Write("discs/split/Die Hard PAL (Track 01).bin", Images.Raw(Images.Iso("SLES_004.45")));
                c.Write("discs/split/Die Hard PAL (Track 02).bin", new byte[2352 * 4]);
                c.Playable("dht-pal", Images.Crc(track1));
                var log = Run(c);
                Assert.Contains("Die Hard.zip: unpacked to discs\\Die Hard.", log);
                Assert.Contains("Die Hard.cue: registered for Die Hard Trilogy (USA) (SLUS-00119). Matches the reference dump; CD audio tracks are missing.", log);
                Assert.Contains("Die Hard PAL.cue: registered for Die Hard Trilogy (Europe) (SLES-00445). Matches the reference dump.", log);
                Assert.Equal(Path.Combine(c.Root, "discs", "Die Hard", "Die Hard.cue"), DiscImporter.SourceFor(c.Game("dht")));
                Assert.Equal(Path.Combine(c.Root, "discs", "split", "Die Hard PAL.cue"), DiscImporter.SourceFor(c.Game("dht-pal")));
            }
        }

        [Fact]
        public void WrongDiscsAreRefusedWithTheirReason()
        {
            using (var c = new TempCollection())
            {
                CueBin(c, "discs", "a-good", "SLUS_001.19", "dht");
                Assert.Contains("a-good.cue: registered for Die Hard Trilogy (USA) (SLUS-00119). Matches the reference dump; CD audio tracks are missing.", Run(c));
                CueBin(c, "discs", "other", "SLUS_999.99", null);
                c.Write("discs/japan.iso", Images.Iso("SLPS_005.85"));
                CueBin(c, "discs", "changed", "SLUS_010.15", null);
                c.Playable("dht2", "00000000");
                string cue = CueBin(c, "discs", "short", "SLUS_000.07", "alien");
                File.AppendAllText(cue, "FILE \"short (Track 02).bin\" BINARY\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n");
                c.Write("discs/noise.img", new byte[2048 * 20]);
                var log = Run(c);
                Assert.Contains("a-good.cue: Die Hard Trilogy (USA) already has a disc (a-good.cue). Delete games\\dht\\disc.ini to replace it.", log);
                Assert.Contains("other.cue: SLUS-99999 is not a supported edition.", log);
                Assert.Contains("japan.iso: Die Hard Trilogy (Japan) (SLPS-00585) — this edition is not supported by this recompilation.", log);
                Assert.Contains("changed.cue: not registered — disc or boot executable does not match the supported SLUS-01015 edition.", log);
                Assert.Contains("short.cue: missing or empty disc tracks. Restore the complete image before importing.", log);
                Assert.Contains("noise.img: not a readable disc image (no ISO 9660 volume descriptor in noise.img).", log);
                Assert.Null(DiscImporter.SourceFor(c.Game("dht2")));
                Assert.Null(DiscImporter.SourceFor(c.Game("alien")));
            }
        }

        [Fact]
        public void ImportWindowOpensByItselfAndRegistersTheDisc()
        {
            using (var c = new TempCollection())
            {
                CueBin(c, "discs", "Die Hard", "SLUS_001.19", "dht");
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                List<string> shown = null;
                timer.Tick += delegate
                {
                    var window = Application.OpenForms.OfType<DiscImportForm>().FirstOrDefault();
                    ListBox log = window == null ? null : FormDriver.Field<ListBox>(window, "log");
                    if (log == null || !FormDriver.Field<Label>(window, "status").Text.StartsWith("Finished")) return;
                    shown = log.Items.Cast<string>().ToList();
                    FormDriver.Field<FlatButton>(window, "close").PerformClick();
                };
                timer.Start();
                using (var form = new CollectionForm(c.Root, true))
                {
                    form.Show();
                    Assert.True(FormDriver.Until(() => shown != null));
                    timer.Stop();
                    Assert.Contains("Die Hard.cue: registered for Die Hard Trilogy (USA) (SLUS-00119). Matches the reference dump; CD audio tracks are missing.", shown);
                    Assert.True(FormDriver.Field<bool[]>(form, "available")[0]);
                }
            }
        }
    }
}
