using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Xunit;

namespace Portal.Desktop.Tests
{
    // Every test reads the static Program.Error or the console, so all stand in this one class.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private static byte[] Assembly(string name, string type)
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            var typeBuilder = builder.DefineDynamicModule(name).DefineType(type, TypeAttributes.Public);
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
            typeBuilder.CreateType();
            using var stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }

        private static string Start()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // One newline, so a console read inside Main returns instead of waiting.
            Console.SetIn(new StringReader(Environment.NewLine));
            try
            {
                Program.Main(new string[0]);
            }
            finally
            {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
            return output.ToString();
        }

        [Fact]
        public void StartWithoutLicenceFails()
        {
            var tsh = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tsh");
            Assert.Equal($"cv: null{Environment.NewLine}Application Error{Environment.NewLine}Application Verification Failed{Environment.NewLine}", Start());

            // The tsh file is created only for the second run and deleted in finally, so later
            // runs see none.
            File.WriteAllText(tsh, "x");
            try
            {
                Assert.StartsWith($"cv:0{Environment.NewLine}Application Error{Environment.NewLine}Application Verification Failed", Start());
            }
            finally
            {
                File.Delete(tsh);
            }
        }

        [Fact]
        public void LoadDebugLoadsConducereAndGenerics()
        {
            File.WriteAllBytes(Path.Combine(dir, "Conducere.dll"), Assembly("Conducere", "Conductor.Debug"));
            File.WriteAllBytes(Path.Combine(dir, "Generics.dll"), Assembly("Generics", "Generics.Item"));

            Assert.True(Program.LoadDebug(dir, "Conducere", out var main));
            Assert.NotNull(main.GetType("Conductor.Debug"));

            Assert.False(Program.LoadDebug(Path.Combine(dir, "missing"), "Conducere", out main));
            Assert.Null(main);
            Assert.Equal("No directory", Program.Error);
        }

        // Writes a bundle in the layout that LoadRelease reads and returns its path.
        private string Bundle(Func<byte[], byte[]> change = null)
        {
            var iv = RandomNumberGenerator.GetBytes(16);
            var key = new byte[32];
            // The key is not picked here: the native unwrap fills the 32-byte buffer from the IV
            // and must return 1, so the bundle opens only if LoadRelease derives the same key from
            // the same IV.
            Assert.Equal(1, RuntimeInformation.OSArchitecture == Architecture.Arm64
                ? Program.unWpr_l_arm_x64(key, 32, 76, iv, iv.Length)
                : Program.unWpr_l_x64(key, 32, 76, iv, iv.Length));

            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("Conducere.dll").Open())
                entry.Write(Assembly("Conducere", "Conductor.Main"));

            using var aes = Aes.Create();
            aes.Key = key;
            var cipher = aes.EncryptCbc(zip.ToArray(), iv);

            var data = new MemoryStream();
            // Layout: six zero bytes, the IV length at offset 6, then the IV, so with a 16-byte IV
            // the ciphertext starts at 7 + 16 + 4 = 27.
            data.Write(new byte[6]);
            data.WriteByte((byte)iv.Length);
            data.Write(iv);
            // The ciphertext length is written big-endian, most significant byte first.
            data.Write(new[] { (byte)(cipher.Length >> 24), (byte)(cipher.Length >> 16), (byte)(cipher.Length >> 8), (byte)cipher.Length });
            data.Write(cipher);
            // The HMAC covers everything written so far but not its own length byte, so a SHA-256
            // tag leaves that byte 33 bytes from the end.
            var hmac = HMACSHA256.HashData(key, data.ToArray());
            data.WriteByte((byte)hmac.Length);
            data.Write(hmac);

            var path = Path.Combine(dir, "LibConducere.dll");
            // The change runs after the HMAC is computed, so any damage it makes is not covered by
            // the tag.
            File.WriteAllBytes(path, (change ?? (x => x))(data.ToArray()));
            return path;
        }

        [Fact]
        public void LoadReleaseDecryptsBundle()
        {
            Assert.True(Program.LoadRelease(Bundle(), "Conducere", out var main));
            Assert.NotNull(main.GetType("Conductor.Main"));
        }

        [Fact]
        public void LoadReleaseRejectsDamagedBundles()
        {
            // One ciphertext byte flipped; the ciphertext starts at 7 + 16 + 4.
            Assert.False(Program.LoadRelease(Bundle(x => { x[27] ^= 1; return x; }), "Conducere", out _));
            Assert.Contains("Invalid File Hash", Program.Error);
            // "Invalid File Hash" is a prefix of the length message, so this tells the two
            // failures apart.
            Assert.DoesNotContain("Invalid File Hash Length", Program.Error);

            // The HMAC length byte, which stands 33 bytes from the end.
            Assert.False(Program.LoadRelease(Bundle(x => { x[^33] = 31; return x; }), "Conducere", out _));
            Assert.Contains("Invalid File Hash Length", Program.Error);

            // An IV length of 0 leaves the native unwrap nothing to work on.
            var path = Path.Combine(dir, "LibConducere.dll");
            // Eleven zero bytes are the six header bytes, an IV length of 0 and a zero ciphertext
            // length.
            File.WriteAllBytes(path, new byte[11]);
            Assert.False(Program.LoadRelease(path, "Conducere", out var main));
            Assert.Null(main);
            Assert.Equal("File UnWrap Failed", Program.Error);
        }
    }
}
