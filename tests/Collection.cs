using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DieHardCollection.Tests
{
    /// <summary>A collection folder in the temp directory, removed after the test.</summary>
    sealed class TempCollection : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dhc-test-" + Guid.NewGuid().ToString("N"));

        public TempCollection() { Directory.CreateDirectory(Root); }

        public string Game(string id) { return Path.Combine(Root, "games", id); }

        public string Write(string relative, string text) { return Write(relative, Encoding.UTF8.GetBytes(text)); }

        public string Write(string relative, byte[] data)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// game.toml, with known_crc32 when a CRC is given, and the runtime stand-in as the
        /// edition's build.
        /// </summary>
        public void Playable(string id, string crc = null)
        {
            Write("games/" + id + "/game.toml", "id = \"" + id + "\"\n" + (crc == null ? "" : "known_crc32 = [\"" + crc + "\"]\n"));
            string runtime = Path.Combine(Game(id), "build", "psx-runtime.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(runtime));
            File.Copy(Path.Combine(Repo, "stubs", "psx-runtime"), runtime);
        }

        public static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }

    /// <summary>Reads a form's private fields, as the tests drive the windows the way a user does.</summary>
    static class FormDriver
    {
        public static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Pumps the window's messages until the condition holds or ten seconds pass.
        /// </summary>
        public static bool Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                var pump = System.Threading.SynchronizationContext.Current as Pump;
                if (pump != null) pump.Run();
                System.Threading.Thread.Sleep(20);
            }
            return done();
        }
    }

    /// <summary>Runs a window's await continuations on the test's thread while Until pumps. Mono's
    /// WinForms context posts them to the thread of the first window made, which may be an
    /// earlier test's.</summary>
    sealed class Pump : System.Threading.SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public override void Post(System.Threading.SendOrPostCallback d, object state) { posted.Enqueue(() => d(state)); }
        public void Run() { Action next; while (posted.TryDequeue(out next)) next(); }
    }

    /// <summary>Disc images made for the tests: a tiny ISO 9660 volume with SYSTEM.CNF and a
    /// boot executable, as cooked 2048-byte or raw MODE2 2352-byte sectors, and a PBP package.</summary>
    static class Images
    {
        public static byte[] Iso(string bootName, string systemId = "PLAYSTATION")
        {
            byte[] exe = Encoding.ASCII.GetBytes("PS-X EXE for " + bootName);
            byte[] cnf = Encoding.ASCII.GetBytes("BOOT = cdrom:\\" + bootName + ";1\r\nTCB = 4\r\nEVENT = 10\r\nSTACK = 801FFFF0\r\n");
            byte[] iso = new byte[24 * 2048];
            iso[16 * 2048] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(iso, 16 * 2048 + 1);
            Encoding.ASCII.GetBytes(systemId.PadRight(32)).CopyTo(iso, 16 * 2048 + 8);
            Record(iso, 16 * 2048 + 156, 18, 2048, "\0", true);
            iso[17 * 2048] = 255;
            Encoding.ASCII.GetBytes("CD001").CopyTo(iso, 17 * 2048 + 1);
            int at = 18 * 2048;
            at += Record(iso, at, 19, cnf.Length, "SYSTEM.CNF;1", false);
            Record(iso, at, 20, exe.Length, bootName + ";1", false);
            cnf.CopyTo(iso, 19 * 2048);
            exe.CopyTo(iso, 20 * 2048);
            return iso;
        }

        static int Record(byte[] iso, int at, int extent, int size, string name, bool directory)
        {
            int length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
            iso[at] = (byte)length;
            BitConverter.GetBytes(extent).CopyTo(iso, at + 2);
            BitConverter.GetBytes(size).CopyTo(iso, at + 10);
            iso[at + 25] = (byte)(directory ? 2 : 0);
            iso[at + 32] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(iso, at + 33);
            return length;
        }

        /// <summary>
        /// MODE2 form 1 sectors: sync, header with the mode byte 2, subheader, then the data.
        /// </summary>
        public static byte[] Raw(byte[] iso)
        {
            int sectors = iso.Length / 2048;
            byte[] raw = new byte[sectors * 2352];
            for (int i = 0; i < sectors; i++)
            {
                int s = i * 2352;
                for (int k = 1; k <= 10; k++) raw[s + k] = 0xFF;
                raw[s + 15] = 2;
                Array.Copy(iso, i * 2048, raw, s + 24, 2048);
            }
            return raw;
        }

        public static string Cue(string bin)
        {
            return "FILE \"" + bin + "\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n";
        }

        static byte Bcd(int v) { return (byte)((v / 10) << 4 | v % 10); }

        static void Msf(byte[] b, int at, int frame)
        {
            b[at] = Bcd(frame / 4500); b[at + 1] = Bcd(frame / 75 % 60); b[at + 2] = Bcd(frame % 75);
        }

        /// <summary>
        /// A single-disc PSISOIMG package holding the raw image in deflated 16-sector blocks.
        /// </summary>
        public static byte[] Pbp(byte[] raw, string serial, bool encrypted = false)
        {
            const int block = 16 * 2352, payload = 0x100000;
            int sectors = raw.Length / 2352, blocks = (sectors + 15) / 16;
            byte[] header = new byte[payload];
            Encoding.ASCII.GetBytes("PSISOIMG0000").CopyTo(header, 0);
            Encoding.ASCII.GetBytes(encrypted ? "\0PGD" : serial).CopyTo(header, 1024);
            header[2050] = 0xA0; header[2060] = 0xA1; header[2070] = 0xA2;
            header[2065] = Bcd(1);
            Msf(header, 2075, sectors + 150);
            header[2078] = 0x41; header[2080] = Bcd(1);
            Msf(header, 2081, 150); Msf(header, 2085, 150);
            BitConverter.GetBytes(payload).CopyTo(header, 3068);
            var data = new MemoryStream();
            for (int i = 0; i < blocks; i++)
            {
                byte[] chunk = new byte[block];
                Array.Copy(raw, i * block, chunk, 0, Math.Min(block, raw.Length - i * block));
                var packed = new MemoryStream();
                using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true)) deflate.Write(chunk, 0, block);
                BitConverter.GetBytes((uint)data.Length).CopyTo(header, 0x4000 + i * 32);
                BitConverter.GetBytes((ushort)packed.Length).CopyTo(header, 0x4000 + i * 32 + 4);
                packed.WriteTo(data);
            }
            var pbp = new MemoryStream();
            pbp.Write(new byte[] { 0, (byte)'P', (byte)'B', (byte)'P', 0, 0, 1, 0 }, 0, 8);
            for (int i = 0; i < 8; i++) pbp.Write(BitConverter.GetBytes(40), 0, 4);
            pbp.Write(header, 0, header.Length);
            data.WriteTo(pbp);
            return pbp.ToArray();
        }

        /// <summary>
        /// The CRC-32 the identifier reports for an image, for game.toml's known_crc32.
        /// </summary>
        public static string Crc(string image) { return DiscIdentity.Query(image, null, null, true).Crc; }
    }
}
