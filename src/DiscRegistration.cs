using System;
using System.IO;
using System.Text;

namespace DieHardCollection
{
    /// <summary>A registered disc import, kept as <c>disc.ini</c> in the game folder:
    /// the source disc file, its serial, kind, checksum and the size and timestamp it
    /// had when it was imported.</summary>
    sealed class DiscRegistration
    {
        public static string PathFor(string gameDirectory) { return Path.Combine(gameDirectory, "disc.ini"); }

        public static DiscRegistration Load(string gameDirectory)
        {
            string p = PathFor(gameDirectory);
            // Returns null when nothing has been imported yet.
            if (!File.Exists(p)) return null;
            var r = new DiscRegistration();
            foreach (string raw in File.ReadAllLines(p))
            {
                // Lines without '=', such as the header comment, are skipped. Splitting at the
                // first '=' lets a value contain '='.
                int eq = raw.IndexOf('='); if (eq < 0) continue;
                string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                // Unknown keys are ignored, and a repeated key keeps its last value.
                switch (k)
                {
                    case "source": r.Source = v; break;
                    case "serial": r.Serial = v; break;
                    case "kind": r.Kind = v; break;
                    case "note": r.Note = v; break;
                    case "crc": r.Crc = v; break;
                    // Only the exact text "true" counts as verified.
                    case "verified": r.Verified = v == "true"; break;
                    // An unparsable number leaves 0, because TryParse sets its out value to 0 on
                    // failure.
                    case "size": long.TryParse(v, out r.Size); break;
                    case "modified": long.TryParse(v, out r.ModifiedTicks); break;
                }
            }
            return r;
        }

        public void Save(string gameDirectory)
        {
            Directory.CreateDirectory(gameDirectory);
            // Overwrites the whole file as UTF-8 without a byte-order mark. The key order here
            // does not matter to Load.
            File.WriteAllText(PathFor(gameDirectory),
                "; Written by the PSX Trilogy Recomp launcher's disc import. Delete to re-import.\n" +
                "source = " + Source + "\nserial = " + Serial + "\nkind = " + Kind + "\n" +
                "verified = " + (Verified ? "true" : "false") + "\ncrc = " + Crc + "\n" +
                "size = " + Size + "\nmodified = " + ModifiedTicks + "\nnote = " + Note + "\n",
                new UTF8Encoding(false));
        }

        /// <summary>True while the source disc files are still present and the source file
        /// keeps the recorded size and timestamp.</summary>
        public bool StillValid()
        {
            // The presence check runs first, and the size and time comparison happens only after
            // it passes.
            if (!DiscImporter.DiscFilesPresent(Source)) return false;
            var f = new FileInfo(Source);
            // An exact match of length and UTC write ticks is required, so even a touch that
            // leaves the content as it was invalidates the registration.
            return f.Length == Size && f.LastWriteTimeUtc.Ticks == ModifiedTicks;
        }

        public string Source = "", Serial = "", Kind = "", Note = "";
        public string Crc = "";
        public bool Verified;
        public long Size, ModifiedTicks;
    }
}
