/*
 * Identifies CD disc images for a small fixed set of titles and unpacks PBP packages into a
 * BIN/CUE pair. DiscCatalog maps internal game ids to disc serials, display titles and expected
 * executable SHA-256 hashes, normalizes serial strings, and pulls a CRC from a game.toml. Pbp
 * parses the package header and table of contents, reads the embedded serial, and inflates the
 * stored blocks into a .bin file plus a .cue sheet built from that table. DiscIdentity runs an
 * external disc-ident.exe, reads the fields it needs from its JSON output with regular
 * expressions, and passes the serial through DiscCatalog.NormalizeSerial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DieHardCollection
{
    /// <summary>
    /// Static lookup tables keyed by game id; every lookup is a linear scan or a dictionary probe,
    /// and unknown input gives null rather than an exception.
    /// </summary>
    internal static class DiscCatalog
    {
        /// <summary>
        /// Holds the same six ids that appear as rows in Titles and as keys in ExeHashes.
        /// </summary>
        public static readonly string[] GameIds = { "dht", "dht2", "alien", "dht-pal", "dht2-pal", "alien-pal" };

        /// <summary>
        /// Each row is {id, serial, title}; SerialFor reads column 1, TitleFor column 2 and
        /// GameForSerial matches on column 1 to return column 0, so the column order must not
        /// change.
        /// </summary>
        private static readonly string[,] Titles =
        {
            { "dht", "SLUS-00119", "Die Hard Trilogy (USA)" },
            { "dht2", "SLUS-01015", "Die Hard Trilogy 2: Viva Las Vegas (USA)" },
            { "alien", "SLUS-00007", "Alien Trilogy (USA)" },
            { "dht-pal", "SLES-00445", "Die Hard Trilogy (Europe)" },
            { "dht2-pal", "SLES-02746", "Die Hard Trilogy 2: Viva Las Vegas (Europe)" },
            { "alien-pal", "SLES-00101", "Alien Trilogy (Europe)" }
        };

        /// <summary>
        /// Serials that are recognized and given a title but have no game id; keys compare
        /// case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> OtherRegions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "SLPS-00585", "Die Hard Trilogy (Japan)" },
                { "SLES-02747", "Die Hard Trilogy 2 (France)" },
                { "SLES-02748", "Die Hard Trilogy 2 (Germany)" },
                { "SLES-02749", "Die Hard Trilogy 2 (Italy)" },
                { "SLES-00246", "Alien Trilogy (Germany)" },
                { "SLPS-00332", "Alien Trilogy (Japan)" },
                { "SLES-00288", "Alien Trilogy (demo)" }
            };

        /// <summary>
        /// Lower-case hex digests in the same format Sha256File returns, so a plain string
        /// comparison works; keys are case-sensitive, unlike OtherRegions.
        /// </summary>
        private static readonly Dictionary<string, string> ExeHashes = new Dictionary<string, string>
        {
            { "dht", "312b17f4b57be94d264fb86e2380ce7eba589afea23bb1a0f8fc1c16cca680db" },
            { "dht2", "9defd443265654db9b415d6d5d4dda7a62790b719f9889e894b97035eb0bd1de" },
            { "alien", "f424660920764ac70f697b5b909a42fe259a76e60acbf5b01c6ca3ee8c8f8e98" },
            { "dht-pal", "91659f6ca1775a281de14f05371b75346c150f67018a875a15b94be192086a22" },
            { "dht2-pal", "fce3badc9d1723a1ba7b632160c501df9dee126c8fe86e071c47d641820a9402" },
            { "alien-pal", "40766d605e60cdb28baf1483ec7b69a5d6378b6a145e7e947c5918d74524f26f" }
        };

        public static string KnownExeSha256(string gameId)
        {
            string hash;
            // Returns null for an unknown id; a null id throws, because Dictionary rejects null
            // keys.
            return ExeHashes.TryGetValue(gameId, out hash) ? hash : null;
        }

        public static string Sha256File(string path)
        {
            // Hashes the file as a stream, so large images are not loaded into memory.
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder hex = new StringBuilder();
                // Two lower-case hex digits per byte gives a 64-character string.
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        public static string SerialFor(string gameId)
        {
            for (int i = 0; i < Titles.GetLength(0); i++)
                if (Titles[i, 0] == gameId) return Titles[i, 1];
            return null;
        }

        public static string TitleFor(string gameId)
        {
            for (int i = 0; i < Titles.GetLength(0); i++)
                if (Titles[i, 0] == gameId) return Titles[i, 2];
            // Falls back to the id itself, so callers always get displayable text.
            return gameId;
        }

        public static string GameForSerial(string serial)
        {
            for (int i = 0; i < Titles.GetLength(0); i++)
                if (string.Equals(Titles[i, 1], serial, StringComparison.OrdinalIgnoreCase)) return Titles[i, 0];
            return null;
        }

        public static string OtherRegionTitle(string serial)
        {
            string title;
            // Null is replaced by an empty string because a Dictionary key cannot be null.
            return OtherRegions.TryGetValue(serial ?? "", out title) ? title : null;
        }

        public static string NormalizeSerial(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Example: "SLUS_001.19" loses its dot to become "SLUS_00119", then its underscore to
            // become "SLUS-00119"; leading underscores are stripped before that replacement.
            string serial = raw.Trim().TrimStart('_').ToUpperInvariant()
                .Replace(".", "").Replace('_', '-');
            Match m = Regex.Match(serial, @"^([A-Z]{4})-?(\d{5})$");
            // "slus00119" becomes "SLUS-00119"; input that does not fit four letters plus five
            // digits comes back cleaned but not reformatted.
            return m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : serial;
        }

        public static string KnownCrc(string gameDirectory)
        {
            string path = Path.Combine(gameDirectory, "game.toml");
            if (!File.Exists(path)) return null;
            // Matches only the first quoted eight-hex-digit entry of known_crc32 instead of
            // parsing TOML; a missing file or a missing pattern both give null.
            Match m = Regex.Match(File.ReadAllText(path),
                @"known_crc32\s*=\s*\[\s*""([0-9a-fA-F]{8})""", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }
    }

    /// <summary>
    /// Handles unencrypted single-disc packages: a header whose eighth offset locates the PSISOIMG
    /// section, a block index at 0x4000 inside that section, and blocks of 16 raw sectors, each
    /// either stored as is or deflate-compressed.
    /// </summary>
    internal static class Pbp
    {
        private const int Sector = 2352;
        /// <summary>
        /// 16 sectors of 2352 bytes, which is 37632 bytes per block.
        /// </summary>
        private const int Block = Sector * 16;

        private static int Bcd(byte v)
        {
            // Each nibble must be a decimal digit, so 0x59 gives 59 and 0x5A throws.
            if ((v >> 4) > 9 || (v & 0x0F) > 9)
                throw new InvalidDataException("Invalid BCD timecode");
            return (v >> 4) * 10 + (v & 0x0F);
        }

        private static int Frames(byte m, byte s, byte f)
        {
            int mm = Bcd(m), ss = Bcd(s), ff = Bcd(f);
            if (ss >= 60 || ff >= 75) throw new InvalidDataException("Invalid CD timecode");
            // 75 frames per second: 00:02:00 gives 150, which is why callers subtract 150 to get
            // zero-based sector numbers.
            return (mm * 60 + ss) * 75 + ff;
        }

        private static string Msf(int frame)
        {
            // Inverse of Frames in plain decimal: 150 becomes "00:02:00".
            return string.Format("{0:00}:{1:00}:{2:00}",
                frame / (75 * 60), (frame / 75) % 60, frame % 75);
        }

        private sealed class Header
        {
            public long Base;
            public byte[] Iso;
            public string Serial;
            public int Sectors;
            public int TrackCount;
            public uint PayloadOffset;
        }

        /// <summary>
        /// The first 40 bytes must start with "\0PBP"; bytes 8 to 39 hold eight section offsets,
        /// which must not decrease, and the last must lie inside the file.
        /// </summary>
        private static Header ReadHeader(FileStream f)
        {
            byte[] head = new byte[40];
            if (f.Read(head, 0, 40) != 40 ||
                head[0] != 0 || head[1] != 'P' || head[2] != 'B' || head[3] != 'P')
                throw new InvalidDataException("Not a PBP package");

            uint[] off = new uint[8];
            for (int i = 0; i < 8; i++) off[i] = BitConverter.ToUInt32(head, 8 + i * 4);
            for (int i = 1; i < 8; i++)
                if (off[i] < off[i - 1]) throw new InvalidDataException("Invalid PBP section offsets");
            if (off[7] >= f.Length)
                throw new InvalidDataException("Invalid PBP section offsets");

            Header h = new Header { Base = off[7], Iso = new byte[1048576] };
            f.Seek(h.Base, SeekOrigin.Begin);
            int got = 0, r;
            while (got < h.Iso.Length && (r = f.Read(h.Iso, got, h.Iso.Length - got)) > 0) got += r;
            if (Encoding.ASCII.GetString(h.Iso, 0, 12) != "PSISOIMG0000")
                throw new InvalidDataException("Only single-disc PSISOIMG packages are supported");
            if (h.Iso[1024] == 0 && h.Iso[1025] == 'P' && h.Iso[1026] == 'G' && h.Iso[1027] == 'D')
                throw new InvalidDataException("This package is encrypted (PGD); only unencrypted packages can be unpacked");
            // The serial is NUL-terminated within 32 bytes starting at offset 1024; when no NUL is
            // found, all 32 bytes are taken.
            int serialEnd = Array.IndexOf(h.Iso, (byte)0, 1024, 32);
            if (serialEnd < 0) serialEnd = 1056;
            h.Serial = Encoding.ASCII.GetString(h.Iso, 1024, serialEnd - 1024);

            // The table of contents starts at 0x800 as 10-byte entries, and the first three must
            // be the A0, A1 and A2 points; A2's time at bytes 2075-2077 is the end of the disc,
            // which gives the sector count.
            if (h.Iso[2050] != 0xA0 || h.Iso[2060] != 0xA1 || h.Iso[2070] != 0xA2)
                throw new InvalidDataException("Invalid table of contents");
            h.Sectors = Frames(h.Iso[2075], h.Iso[2076], h.Iso[2077]) - 150;
            // Byte 7 of the A1 entry, in BCD, is taken as the number of tracks.
            h.TrackCount = Bcd(h.Iso[2065]);
            // Offset of the block data relative to Base; each block offset in the index is added
            // to both.
            h.PayloadOffset = BitConverter.ToUInt32(h.Iso, 3068);
            return h;
        }

        public static string ReadSerial(string pbpPath)
        {
            using (FileStream f = File.OpenRead(pbpPath))
                return DiscCatalog.NormalizeSerial(ReadHeader(f).Serial);
        }

        public static void Unpack(string pbpPath, string binPath, string cuePath,
                                  Action<double, string> progress, CancellationToken cancel)
        {
            using (FileStream f = File.OpenRead(pbpPath))
            {
                Header h = ReadHeader(f);
                // Rounds up: 1000 sectors give 63 blocks, and the last block carries only 8 real
                // sectors.
                int total = (h.Sectors + 15) / 16;
                long payloadLen = (long)h.Sectors * Sector;

                Directory.CreateDirectory(Path.GetDirectoryName(binPath));
                string tmp = binPath + ".tmp";
                byte[] raw = new byte[Block], outBuf = new byte[Block];
                using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                                          FileShare.None, 1 << 20))
                {
                    for (int i = 0; i < total; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Each 32-byte index entry holds the block's offset as a uint32 at +0 and
                        // its stored length as a uint16 at +4.
                        uint boff = BitConverter.ToUInt32(h.Iso, 0x4000 + i * 32);
                        int blen = BitConverter.ToUInt16(h.Iso, 0x4000 + i * 32 + 4);
                        // Bounds are checked before seeking, so a corrupt index entry fails with
                        // the block number instead of reading past the end of the file.
                        if (blen <= 0 || blen > Block ||
                            h.Base + h.PayloadOffset + boff + blen > f.Length)
                            throw new InvalidDataException("Invalid compressed block " + i);
                        f.Seek(h.Base + h.PayloadOffset + boff, SeekOrigin.Begin);
                        int g = 0, r;
                        while (g < blen && (r = f.Read(raw, g, blen - g)) > 0) g += r;
                        if (g != blen) throw new EndOfStreamException();

                        byte[] src;
                        int produced;
                        // A block stored at exactly the full block size is treated as raw data and
                        // copied unchanged.
                        if (blen == Block)
                        {
                            src = raw;
                            produced = Block;
                        }
                        else
                        {
                            // DeflateStream expects raw deflate with no zlib header; reading loops
                            // because one Read may return only part of the block.
                            using (MemoryStream ms = new MemoryStream(raw, 0, blen))
                            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                            {
                                produced = 0;
                                while (produced < Block)
                                {
                                    int r2 = ds.Read(outBuf, produced, Block - produced);
                                    if (r2 <= 0) break;
                                    produced += r2;
                                }
                            }
                            src = outBuf;
                        }
                        // Every block, including the last, must inflate to exactly one full block.
                        if (produced != Block)
                            throw new InvalidDataException("Wrong decompressed size at block " + i);

                        long remaining = payloadLen - (long)i * Block;
                        // Trims the padding from the last block: with 1000 sectors, block 62 has
                        // 2352000 - 2333184 = 18816 bytes left, which is 8 sectors.
                        output.Write(src, 0, (int)Math.Min(Block, remaining));
                        // Reports on the first block, every 64th block and the last, so the
                        // callback is not called once per block.
                        if (progress != null && (i % 64 == 0 || i == total - 1))
                            progress((double)(i + 1) / total,
                                     "Unpacking " + Path.GetFileName(pbpPath) + "  " +
                                     (((i + 1) * 100) / total) + "%");
                    }
                }
                // The data goes to a .tmp file first, so binPath is only replaced after every
                // block has been written.
                if (File.Exists(binPath)) File.Delete(binPath);
                File.Move(tmp, binPath);

                StringBuilder cue = new StringBuilder();
                // The cue names the bin without a directory, so it resolves next to the cue file;
                // lines end in \n and are written as UTF-8 without a BOM.
                cue.Append("FILE \"" + Path.GetFileName(binPath) + "\" BINARY\n");
                for (int t = 1; t <= h.TrackCount; t++)
                {
                    // Track t's entry follows the three A0-A2 entries, so track 1 sits at 0x81E;
                    // byte 0 marks the type, byte 2 the BCD track number, bytes 3-5 and 7-9 the
                    // two times.
                    int entry = 0x800 + (t - 1 + 3) * 10;
                    byte[] tocEntry = new byte[10];
                    Array.Copy(h.Iso, entry, tocEntry, 0, 10);
                    int start = Frames(tocEntry[7], tocEntry[8], tocEntry[9]) - 150;
                    int index = Frames(tocEntry[3], tocEntry[4], tocEntry[5]) - 150;
                    // Only type 1 is written as AUDIO; every other value is written as MODE2/2352.
                    string mode = tocEntry[0] == 1 ? "AUDIO" : "MODE2/2352";
                    if (Bcd(tocEntry[2]) != t || start < 0 || start >= h.Sectors)
                        throw new InvalidDataException("Invalid track " + t);
                    cue.AppendFormat("  TRACK {0:00} {1}\n", t, mode);
                    // INDEX 00 is written only for tracks after the first, and only when its time
                    // is valid and comes before the track start.
                    if (t > 1 && index >= 0 && index < start)
                        cue.Append("    INDEX 00 " + Msf(index) + "\n");
                    cue.Append("    INDEX 01 " + Msf(start) + "\n");
                }
                File.WriteAllText(cuePath, cue.ToString(), new UTF8Encoding(false));
            }
        }
    }

    internal sealed class DiscIdentity
    {
        /// <summary>
        /// Probes several directories relative to the application base directory and falls back to
        /// the first one even when the file is absent, so Query can report the expected path.
        /// </summary>
        public static string ToolPath
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string[] candidates = { "tools", "../tools", "../../tools", "../../launcher/tools" };
                foreach (string rel in candidates)
                {
                    string path = Path.GetFullPath(Path.Combine(dir, rel, "disc-ident.exe"));
                    if (File.Exists(path)) return path;
                }
                return Path.Combine(dir, "tools", "disc-ident.exe");
            }
        }

        /// <summary>
        /// Filled from the tool's output; any key missing from that output leaves false, "" or 0.
        /// </summary>
        public bool Opened, HasHeader, CrcComputed, CrcMatches, SerialMatches;
        public string Serial = "", Region = "", BootExe = "", Crc = "", Detail = "";
        public int TrackCount;
        public long SectorCount, FileSize;
        public string Raw = "";

        /// <summary>
        /// Quotes one command-line argument: backslashes are doubled only before a quote or at the
        /// end, so C:\dir\ becomes "C:\dir\\" and a quote after one backslash becomes \\\".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                sb.Append(ch);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        public static DiscIdentity Query(string image, string expectSerial, string expectCrc, bool crc)
        {
            // Same query without asking the tool to extract the executable.
            return Query(image, expectSerial, expectCrc, crc, null);
        }

        public static DiscIdentity Query(string image, string expectSerial, string expectCrc,
                                         bool crc, string extractExeDir)
        {
            if (!File.Exists(ToolPath)) throw new FileNotFoundException("The disc identifier is missing: " + ToolPath);
            // Optional flags are added only for non-empty values, and each path or value is quoted
            // so spaces survive.
            string args = Quote(image) + (crc ? " --crc" : "") +
                          (string.IsNullOrEmpty(expectSerial) ? "" : " --expect-serial " + Quote(expectSerial)) +
                          (string.IsNullOrEmpty(expectCrc) ? "" : " --expect-crc " + Quote(expectCrc)) +
                          (string.IsNullOrEmpty(extractExeDir) ? "" : " --extract-exe " + Quote(extractExeDir));
            ProcessStartInfo psi = new ProcessStartInfo(ToolPath, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            string output;
            using (Process p = Process.Start(psi))
            {
                // Stderr is drained alongside stdout and ignored. Reading both at once before
                // WaitForExit avoids a hang when the tool fills a pipe buffer.
                p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // Raw keeps the full stdout so the parsed fields can be compared against the tool's
            // own text.
            DiscIdentity r = new DiscIdentity { Raw = output };
            Func<string, string> str = key =>
            {
                // Expects compact JSON with no space after the colon; the pattern accepts escaped
                // characters inside the value, and Regex.Unescape turns sequences such as \" back
                // into plain characters.
                Match m = Regex.Match(output, "\"" + key + "\":\"((?:[^\"\\\\]|\\\\.)*)\"");
                return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
            };
            // Only a literal true counts; false, a missing key or spacing around the colon all
            // give false.
            Func<string, bool> bln = key => Regex.IsMatch(output, "\"" + key + "\":true");
            Func<string, long> num = key =>
            {
                // Matches digits only, so a negative or quoted number is read as 0; long.Parse
                // still throws if the digits overflow a long.
                Match m = Regex.Match(output, "\"" + key + "\":(\\d+)");
                return m.Success ? long.Parse(m.Groups[1].Value) : 0;
            };
            r.Opened = bln("opened");
            r.HasHeader = bln("has_header");
            r.CrcComputed = bln("crc_computed");
            r.CrcMatches = bln("crc_matches");
            r.SerialMatches = bln("serial_matches");
            // Normalized so it compares directly with serials from DiscCatalog and Pbp.ReadSerial.
            r.Serial = DiscCatalog.NormalizeSerial(str("serial"));
            r.Region = str("region");
            r.BootExe = str("boot_exe");
            r.Crc = str("crc");
            r.Detail = str("detail");
            r.TrackCount = (int)num("track_count");
            r.SectorCount = num("sector_count");
            r.FileSize = num("file_size");
            return r;
        }
    }
}
