// A small working replacement for the collection's disc identifier (launcher/tools/disc-ident.exe).
// It reads a .cue/.bin, .iso, .img, .bin, .car or .chd image (the last through Debian's chdman)
// and prints one line of JSON: the ISO 9660 volume, the serial and boot executable from
// SYSTEM.CNF, the image's sizes and, with --crc, the CRC-32 of track 1's file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

static class DiscIdent
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: disc-ident IMAGE [--crc] [--expect-serial S] [--expect-crc C] [--extract-exe DIR]");
            return 2;
        }
        string image = args[0], expectSerial = null, expectCrc = null, extractDir = null;
        bool crc = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--crc") crc = true;
            else if (i + 1 < args.Length && args[i] == "--expect-serial") expectSerial = args[++i];
            else if (i + 1 < args.Length && args[i] == "--expect-crc") expectCrc = args[++i];
            else if (i + 1 < args.Length && args[i] == "--extract-exe") extractDir = args[++i];
        }

        var json = new StringBuilder("{");
        Action<string, object> put = (key, value) =>
        {
            if (json.Length > 1) json.Append(',');
            json.Append('"').Append(key).Append("\":");
            if (value is string) json.Append('"').Append(Escape((string)value)).Append('"');
            else if (value is bool) json.Append((bool)value ? "true" : "false");
            else json.Append(value);
        };
        string temp = null;
        try
        {
            string track, ext = Path.GetExtension(image).ToLowerInvariant();
            int tracks = 1;
            long fileSize, end = -1;
            if (ext == ".chd")
            {
                temp = Path.Combine(Path.GetTempPath(), "disc-ident-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                Run("chdman", "extractcd -i \"" + image + "\" -o \"" + Path.Combine(temp, "disc.cue") + "\" -ob \"" + Path.Combine(temp, "disc.bin") + "\"");
                long ignored;
                track = Cue(Path.Combine(temp, "disc.cue"), out tracks, out ignored, out end);
                fileSize = new FileInfo(image).Length;
            }
            else if (ext == ".cue") track = Cue(image, out tracks, out fileSize, out end);
            else { track = image; fileSize = new FileInfo(image).Length; }

            using (var disc = new Volume(track, end))
            {
                byte[] pvd = disc.Read(16, 1);
                bool opened = pvd[0] == 1 && Encoding.ASCII.GetString(pvd, 1, 5) == "CD001";
                string serial = "", boot = "";
                byte[] exe = null;
                if (opened)
                {
                    byte[] cnf = disc.Find(pvd, "SYSTEM.CNF");
                    Match m = cnf == null ? Match.Empty : Regex.Match(Encoding.ASCII.GetString(cnf),
                        @"^\s*BOOT\s*=\s*cdrom0?:\\*([^\s;]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success)
                    {
                        string path = m.Groups[1].Value;
                        serial = boot = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        if (extractDir != null) exe = disc.Find(pvd, path);
                    }
                }
                put("opened", opened);
                put("has_header", opened && Encoding.ASCII.GetString(pvd, 8, 32).Trim() == "PLAYSTATION");
                put("serial", serial);
                put("region", Region(serial));
                put("boot_exe", boot);
                put("track_count", tracks);
                put("sector_count", disc.Sectors);
                put("file_size", fileSize);
                string sum = crc ? Crc32(track, disc.Length) : "";
                put("crc_computed", crc);
                put("crc", sum);
                put("crc_matches", crc && expectCrc != null && string.Equals(sum, expectCrc.Trim(), StringComparison.OrdinalIgnoreCase));
                put("serial_matches", serial != "" && expectSerial != null && Normalize(serial) == Normalize(expectSerial));
                put("detail", opened ? "" : "no ISO 9660 volume descriptor in " + Path.GetFileName(track));
                if (exe != null)
                {
                    Directory.CreateDirectory(extractDir);
                    File.WriteAllBytes(Path.Combine(extractDir, boot), exe);
                }
            }
        }
        catch (Exception ex)
        {
            json.Length = 1;
            put("opened", false);
            put("detail", ex.Message);
        }
        finally
        {
            if (temp != null) try { Directory.Delete(temp, true); } catch { }
        }
        Console.WriteLine(json.Append('}').ToString());
        return 0;
    }

    /// <summary>
    /// Returns track 1's file and sets end to where track 1 stops in it when the next track
    /// shares the file (-1: the whole file), counting the TRACK lines and adding up the sizes of
    /// the files that exist.
    /// </summary>
    static string Cue(string cue, out int tracks, out long size, out long end)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(cue)), file = null, first = null;
        tracks = 0; size = 0; end = -1;
        // 0: before track 1, 1: in track 1, 2: track 2 in the same file, 3: done.
        int stage = 0;
        foreach (string line in File.ReadAllLines(cue))
        {
            Match m = Regex.Match(line, @"^\s*FILE\s+(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);
            Match index = Regex.Match(line, @"^\s*INDEX\s+\d+\s+(\d+):(\d+):(\d+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                file = Path.Combine(dir, m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                if (File.Exists(file)) size += new FileInfo(file).Length;
                if (stage == 1) stage = 3;
            }
            else if (Regex.IsMatch(line, @"^\s*TRACK\s+\d+", RegexOptions.IgnoreCase))
            {
                tracks++;
                if (stage == 0) { first = file; stage = 1; }
                else if (stage == 1) stage = 2;
            }
            else if (index.Success && stage == 2)
            {
                end = ((long.Parse(index.Groups[1].Value) * 60 + long.Parse(index.Groups[2].Value)) * 75 + long.Parse(index.Groups[3].Value)) * 2352;
                stage = 3;
            }
        }
        if (first == null) throw new InvalidDataException("the cue sheet names no data track");
        return first;
    }

    static void Run(string exe, string arguments)
    {
        var psi = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidDataException(exe + " failed: " + err.Result.Trim());
        }
    }

    static string Region(string serial)
    {
        if (serial.Length < 3) return "";
        char c = char.ToUpperInvariant(serial[2]);
        return c == 'U' ? "NTSC-U" : c == 'E' ? "PAL" : c == 'P' || c == 'J' ? "NTSC-J" : "";
    }

    /// <summary>
    /// Compares serials as the launcher does: "SLUS_001.19" and "slus00119" are both SLUS-00119.
    /// </summary>
    static string Normalize(string raw)
    {
        string serial = raw.Trim().TrimStart('_').ToUpperInvariant().Replace(".", "").Replace('_', '-');
        Match m = Regex.Match(serial, @"^([A-Z]{4})-?(\d{5})$");
        return m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : serial;
    }

    static string Crc32(string path, long length)
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        uint crc = 0xFFFFFFFF;
        byte[] buffer = new byte[1 << 20];
        using (FileStream f = File.OpenRead(path))
            for (int r; length > 0 && (r = f.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0; length -= r)
                for (int i = 0; i < r; i++) crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        return (crc ^ 0xFFFFFFFF).ToString("x8");
    }

    static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>The data track, the first Length bytes of its file: 2352-byte raw sectors when
    /// its size divides by 2352 (user data at byte 16 in MODE1, 24 in MODE2), else 2048-byte
    /// cooked sectors.</summary>
    sealed class Volume : IDisposable
    {
        readonly FileStream f;
        readonly int size, offset;
        public readonly long Sectors, Length;

        public Volume(string path, long end)
        {
            f = File.OpenRead(path);
            Length = end < 0 ? f.Length : Math.Min(end, f.Length);
            size = Length % 2352 == 0 ? 2352 : 2048;
            Sectors = Length / size;
            offset = size == 2352 ? 24 : 0;
            if (size == 2352 && Length >= 17 * 2352)
            {
                f.Seek(16 * 2352 + 15, SeekOrigin.Begin);
                offset = f.ReadByte() == 1 ? 16 : 24;
            }
        }

        /// <summary>
        /// The user data of count sectors from lba; sectors past the end read as zeros.
        /// </summary>
        public byte[] Read(long lba, int count)
        {
            byte[] data = new byte[count * 2048];
            for (int i = 0; i < count && lba + i < Sectors; i++)
            {
                f.Seek((lba + i) * size + offset, SeekOrigin.Begin);
                int got = 0, r;
                while (got < 2048 && (r = f.Read(data, i * 2048 + got, 2048 - got)) > 0) got += r;
            }
            return data;
        }

        /// <summary>
        /// Finds a file by its path from the root directory, ignoring case and the ";1" version;
        /// null when it is not there.
        /// </summary>
        public byte[] Find(byte[] pvd, string path)
        {
            long extent = BitConverter.ToUInt32(pvd, 156 + 2);
            int length = BitConverter.ToInt32(pvd, 156 + 10);
            string[] parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int p = 0; p < parts.Length; p++)
            {
                byte[] dir = Read(extent, (length + 2047) / 2048);
                bool found = false;
                for (int pos = 0; pos < dir.Length && !found;)
                {
                    int len = dir[pos];
                    if (len == 0) { pos = (pos / 2048 + 1) * 2048; continue; }
                    string name = Encoding.ASCII.GetString(dir, pos + 33, dir[pos + 32]).Split(';')[0];
                    if (string.Equals(name, parts[p].Split(';')[0], StringComparison.OrdinalIgnoreCase))
                    {
                        extent = BitConverter.ToUInt32(dir, pos + 2);
                        length = BitConverter.ToInt32(dir, pos + 10);
                        found = true;
                    }
                    pos += len;
                }
                if (!found) return null;
            }
            byte[] content = Read(extent, (length + 2047) / 2048);
            Array.Resize(ref content, length);
            return content;
        }

        public void Dispose() { f.Dispose(); }
    }
}
