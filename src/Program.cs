using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.IO.Compression;
using System.IO;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Linq;

namespace Portal.Desktop
{
    internal class Program
    {

        /// <summary>
        /// Each OS and architecture has its own native library. A DllImport is resolved only on its
        /// first call, so only the library for the running platform has to be present.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("netCx64.dll", EntryPoint = "cV_x64", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int cV_x64(byte[] h, int hs);
        [System.Runtime.InteropServices.DllImport("netCx64.dll", EntryPoint = "unWpr_x64", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int unWpr_x64(byte[] k, int kl, byte t, byte[] h, int hl);
        [System.Runtime.InteropServices.DllImport("netCl", EntryPoint = "cV_l")]
        public static extern int cV_l(byte[] h, int hs);
        [System.Runtime.InteropServices.DllImport("netCl", EntryPoint = "unWpr_l")]
        public static extern int unWpr_l(byte[] k, int kl, byte t, byte[] h, int hl);

        [System.Runtime.InteropServices.DllImport("netClx64", EntryPoint = "cV_l_x64")]
        public static extern int cV_l_x64(byte[] h, int hs);
        [System.Runtime.InteropServices.DllImport("netClx64", EntryPoint = "unWpr_l_x64")]
        public static extern int unWpr_l_x64(byte[] k, int kl, byte t, byte[] h, int hl);
        [System.Runtime.InteropServices.DllImport("netClArmX64", EntryPoint = "cV_l_arm_x64")]
        public static extern int cV_l_arm_x64(byte[] h, int hs);
        [System.Runtime.InteropServices.DllImport("netClArmX64", EntryPoint = "unWpr_l_arm_x64")]
        public static extern int unWpr_l_arm_x64(byte[] k, int kl, byte t, byte[] h, int hl);

        public static bool Loaded = false;
        /// <summary>
        /// Holds the text of the last failure, which Main prints before exiting.
        /// </summary>
        public static string Error = "";
        public static string MainPath { get; private set; }
        public static string VersionPath { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Nothing is loaded unless the "tsh" check returns 1.
                if (Tshme())
                {
                    Assembly main = null;

                    MainPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib");

                    var mainDir = new DirectoryInfo(MainPath);
                    // Release folders are tried in descending name order, so the highest-named
                    // folder that has a "runtimes" folder and loads wins.
                    var mainDirs = mainDir.EnumerateDirectories().OrderByDescending(x => x.Name).ToList();
                    foreach (var subDir in mainDirs)
                    {
                        if (subDir.GetFiles("LibConducere.dll").Length == 1 && Directory.Exists(Path.Combine(subDir.FullName, "runtimes")))
                        {
                            // Once a release has loaded, later folders are not decrypted again.
                            if (!Loaded)
                                Loaded = LoadRelease(Path.Combine(subDir.FullName, "LibConducere.dll"), "Conducere", out main);

                            if (Loaded)
                            {
                                VersionPath = subDir.FullName;
                                try
                                {
                                    var releaseDir = Path.Combine(MainPath, subDir.Name);
                                    // try to load as many libs as i can
                                    if (Directory.Exists(Path.Combine(releaseDir, "runtimes")))
                                    {
                                        string sep = ";";
                                        string conf = "PATH";
                                        if (System.Environment.OSVersion.Platform == PlatformID.Unix)
                                        {
                                            sep = ":";
                                            conf = "LD_LIBRARY_PATH";
                                        }
                                        var data = Environment.GetEnvironmentVariable(conf);
                                        if (data == null)
                                            data = "";
                                        // A trailing separator is trimmed first so the appended
                                        // entries are not preceded by an empty one. Example:
                                        // "C:\a;" becomes
                                        // "C:\a;<dir>\runtimes/win-x64/native;...;".
                                        if (data.EndsWith(sep))
                                        {
                                            data = data.TrimEnd(sep.ToCharArray());
                                        }
                                        data = $"{data}{sep}{Path.Combine(releaseDir, "runtimes/win-x64/native")}";
                                        data = $"{data}{sep}{Path.Combine(releaseDir, "runtimes/win7-x64/native")}";
                                        data = $"{data}{sep}{Path.Combine(releaseDir, "runtimes/linux-arm/native")}";
                                        data = $"{data}{sep}{Path.Combine(releaseDir, "runtimes/linux-arm64/native")}";
                                        data += sep; // at the end
                                        // This changes the variable only for this process, so that
                                        // native libraries shipped in the release folder can be
                                        // found when the main application loads them.
                                        Environment.SetEnvironmentVariable(conf, data);

                                        // The application is started only when a "runtimes" folder
                                        // exists. Folders without one are skipped before decryption.
                                        var mainType = main.GetType("Conductor.Main");
                                        var mainInst = Activator.CreateInstance(mainType);

                                        var mainMethod = mainInst.GetType().GetMethod("Start");

                                        mainMethod.Invoke(mainInst, new object[] { args });

                                        // A normal exit returns here. Every other path falls
                                        // through to the error console below.
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Error = ex.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    if (Error == "")
                        Error = "No Release Found";
                }
                else
                {
                    Error = "Application Verification Failed";
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
            }

            // On Windows the process has no console of its own, so one is allocated before the
            // error is written.
            if (Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                NativeMethods.AllocConsole();
            }
            System.Console.WriteLine($"Application Error");
            System.Console.WriteLine($"{Error}");
            // Waits for Enter so the error stays visible before the process exits.
            System.Console.ReadLine();
        }

        public static bool LoadDebug(string dir, string mainName, out Assembly main)
        {
            main = null;
            if (Directory.Exists(dir))
            {
                try
                {
                    var dataConducere = File.ReadAllBytes(Path.Combine(dir, "Conducere.dll"));
                    main = Assembly.Load(dataConducere);

                    var dataGenerics = File.ReadAllBytes(Path.Combine(dir, "Generics.dll"));
                    Assembly.Load(dataGenerics);

                    return true;
                }
                catch (Exception ex)
                {
                    Error = ex.ToString();
                    return false;
                }
            }
            else
            {
                Error = $"No directory";
                return false;
            }
        }
        /// <summary>
        /// Returns true only when the unwrap succeeded, the HMAC matched and every .dll entry
        /// loaded. On failure Error holds the reason.
        /// </summary>
        public static bool LoadRelease(string path, string mainName, out Assembly main)
        {

            main = null;

            try
            {
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);

                    // Bundle layout: byte 6 holds the IV length, the IV starts at byte 7 and is
                    // followed by a 4-byte big-endian ciphertext length, the ciphertext, one byte
                    // giving the HMAC length, then the HMAC itself.
                    int index = 7;

                    byte[] iv = new byte[data[6]];

                    Array.Copy(data, index, iv, 0, iv.Length);
                    index += iv.Length;

                    int length = 0;
                    // Big-endian length: bytes 00 00 03 E8 give 1000.
                    length = (int)(data[index++] << 24 & 0b1111_1111_0000_0000_0000_0000_0000_0000L);
                    length |= data[index++] << 16 & 0b1111_1111_0000_0000_0000_0000;
                    length |= data[index++] << 8 & 0b1111_1111_0000_0000;
                    length |= data[index++] & 0b1111_1111;

                    int offset = index;
                    index += length;

                    // The HMAC covers every byte from the start of the file to the end of the
                    // ciphertext. With a 16-byte IV the ciphertext starts at 27, and with length
                    // 1000 this is 1027 bytes.
                    byte[] hashedData = new byte[index];

                    Array.Copy(data, 0, hashedData, 0, hashedData.Length);

                    byte[] key = new byte[32];

                    int unwrapResult = 0;

                    // The native unwrap fills the 32-byte key and returns 1 on success. On any
                    // other OS or architecture unwrapResult stays 0 and loading fails with
                    // "File UnWrap Failed".
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        unwrapResult = unWpr_x64(key, key.Length, 76, iv, iv.Length);
                    else if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        switch (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture)
                        {
                            case Architecture.X64:
                                unwrapResult = unWpr_l_x64(key, key.Length, 76, iv, iv.Length);
                                break;
                            case Architecture.Arm64:
                                unwrapResult = unWpr_l_arm_x64(key, key.Length, 76, iv, iv.Length);
                                break;
                            case Architecture.Arm:
                                unwrapResult = unWpr_l(key, key.Length, 76, iv, iv.Length);
                                break;
                        }
                    }

                    // The integrity check runs before any decryption, and any mismatch throws
                    // before a byte is decrypted.
                    if (unwrapResult == 1)
                    {
                        byte[] fileHash = new byte[data[index++]];
                        Array.Copy(data, index, fileHash, 0, fileHash.Length);

                        using (var hmac = new HMACSHA256(key))
                        {
                            var chash = hmac.ComputeHash(hashedData);
                            if (chash.Length != fileHash.Length)
                                throw new Exception($"Invalid File Hash Length");
                            for (int i = 0; i < chash.Length; i++)
                            {
                                if (chash[i] != fileHash[i])
                                    throw new Exception($"Invalid File Hash");
                            }
                        }


                        MemoryStream unencodedStream;
                        using (var aes = Aes.Create())
                        {
                            aes.Key = key;
                            aes.IV = iv;
                            aes.Mode = CipherMode.CBC;
                            aes.Padding = PaddingMode.PKCS7;

                            using (var outstream = new MemoryStream())
                            {
                                using (var cryptoStream = new CryptoStream(outstream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(data, offset, length);
                                    // Close flushes the final block and strips the PKCS7 padding,
                                    // so the plaintext is complete before ToArray reads it.
                                    cryptoStream.Close();

                                    unencodedStream = new MemoryStream(outstream.ToArray());
                                }
                            }
                        }
                        using (var archive = new ZipArchive(unencodedStream))
                        {
                            // Every .dll entry is loaded in archive order. If several names
                            // contain mainName the last one becomes main, and if none do, main
                            // stays null.
                            foreach (var item in archive.Entries)
                            {
                                if (item.Name.EndsWith(".dll"))
                                {
                                    using var entryStream = item.Open();
                                    byte[] zipData = null;
                                    using (var memoryStream = new MemoryStream())
                                    {
                                        entryStream.CopyTo(memoryStream);
                                        zipData = memoryStream.ToArray();
                                    }
                                    var assem = Assembly.Load(zipData);
                                    if (assem.FullName.Contains(mainName))
                                    {
                                        main = assem;
                                    }
                                }
                            }
                        }

                        return true;
                    }
                    else
                    {
                        Error = "File UnWrap Failed";
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();

            }

            return false;
        }
        /// <summary>
        /// Reads "tsh" from the application folder and passes its bytes to the platform's native
        /// check, which must return 1. Any other code is printed as "cv:&lt;code&gt;", and a
        /// missing file prints "cv: null".
        /// </summary>
        private static bool Tshme()
        {
            var tshPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tsh");

            if (File.Exists(tshPath))
            {
                byte[] tsh = new byte[0];
                using (var stream = File.Open(tshPath, FileMode.Open, FileAccess.Read))
                {
                    tsh = new byte[stream.Length];
                    stream.Read(tsh, 0, Convert.ToInt32(stream.Length));
                }

                // On an unsupported OS or architecture cw stays 0, so the check fails.
                var cw = 0;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    cw = cV_x64(tsh, tsh.Length);
                else if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    switch (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture)
                    {
                        case Architecture.X64:
                            cw = cV_l_x64(tsh, tsh.Length);
                            break;
                        case Architecture.Arm64:
                            cw = cV_l_arm_x64(tsh, tsh.Length);
                            break;
                        case Architecture.Arm:
                            cw = cV_l(tsh, tsh.Length);
                            break;
                    }
                }
                if (cw != 1)
                    Console.WriteLine("cv:" + cw);
                return cw == 1;
            }
            Console.WriteLine("cv: null");
            return false;
        }

        internal sealed class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            public static extern bool AllocConsole();

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            public static extern bool FreeConsole();
        }

    }
}
