// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// builds the packages the client reads, once per app, version and kind, into a cache folder.
//   zip:   deflated entries named by the file path, encrypted (ZipCrypto, which SharpZipLib's
//          ZipInputStream reads) with the unpack password.
//   pack1: each file gzipped, then AES-256-CBC (PKCS7) with key SHA-256(ASCII(unpack password)) and
//          the IV of the meta document; files back to back in ascending offsets.
//   The unpack password is Base64(UTF-8(app secret + version id)), the target version's for a diff.
//   A diff package (v-1 -> v) holds added files whole, modified files as librsync deltas made by
//   Debian's rdiff, and an empty entry for each unchanged file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Standart.Hash.xxHash;

namespace ApiServer
{
    public class PackageBuilder
    {
        private readonly string _cacheDir;
        private readonly Dictionary<string, Package> _built = new Dictionary<string, Package>();
        private readonly object _lock = new object();

        public PackageBuilder(string cacheDir)
        {
            _cacheDir = cacheDir;
        }

        public static string GetUnpackPassword(string secret, int versionId)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(secret + versionId));
        }

        /// <summary>xxHash32 with seed 42, as hex of the uint (the client reads it back into little-endian bytes).</summary>
        public static string GetFileHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return xxHash32.ComputeHash(stream, 4096, 42).ToString("x8");
            }
        }

        public Package GetContentPackage(AppData app, VersionData version)
        {
            return Get(app, version, "content", dir =>
                version.GetFiles().Select(x => (x, version.GetFullPath(x))).ToList());
        }

        public Package GetDiffPackage(AppData app, VersionData previous, VersionData version)
        {
            return Get(app, version, "diff", dir =>
            {
                VersionDiff diff = VersionDiff.Make(previous, version);
                var entries = new List<(string, string)>();
                entries.AddRange(diff.Added.Where(x => !x.EndsWith("/")).Select(x => (x, version.GetFullPath(x))));
                foreach (string path in diff.Modified.Where(x => !x.EndsWith("/")))
                {
                    if (diff.Unchanged.Contains(path))
                    {
                        entries.Add((path, null));
                        continue;
                    }

                    string signaturePath = Path.Combine(dir, entries.Count + ".sig");
                    string deltaPath = Path.Combine(dir, entries.Count + ".delta");
                    RunRdiff("signature", previous.GetFullPath(path), signaturePath);
                    RunRdiff("delta", signaturePath, version.GetFullPath(path), deltaPath);
                    entries.Add((path, deltaPath));
                }

                return entries;
            });
        }

        /// <param name="getEntries">Gets the package entries (name, source file or null for an empty entry), given a work folder.</param>
        private Package Get(AppData app, VersionData version, string kind, Func<string, List<(string Name, string Source)>> getEntries)
        {
            lock (_lock)
            {
                string key = app.Secret + "/" + version.Id + "/" + kind;
                if (_built.TryGetValue(key, out Package built))
                {
                    return built;
                }

                string dir = Path.Combine(_cacheDir, app.Secret, version.Id.ToString(), kind);
                Directory.CreateDirectory(dir);
                List<(string Name, string Source)> entries = getEntries(dir);
                string password = GetUnpackPassword(app.Secret, version.Id);
                var package = new Package { FilePath = Path.Combine(dir, "package") };
                if (app.Compression == "pack1")
                {
                    package.Meta = WritePack1(package.FilePath, entries, password);
                }
                else
                {
                    WriteZip(package.FilePath, entries, password);
                }

                package.Size = new FileInfo(package.FilePath).Length;
                if (app.ChunkSize > 0)
                {
                    package.ChunkHashes = GetChunkHashes(package.FilePath, app.ChunkSize);
                }

                _built[key] = package;
                return package;
            }
        }

        private static void WriteZip(string path, List<(string Name, string Source)> entries, string password)
        {
            using (FileStream file = File.Create(path))
            using (var zip = new ZipOutputStream(file))
            {
                zip.Password = password;
                foreach ((string name, string source) in entries)
                {
                    zip.PutNextEntry(new ZipEntry(name) { CompressionMethod = CompressionMethod.Deflated });
                    if (source != null)
                    {
                        using (FileStream input = File.OpenRead(source))
                        {
                            input.CopyTo(zip);
                        }
                    }

                    zip.CloseEntry();
                }
            }
        }

        private static JObject WritePack1(string path, List<(string Name, string Source)> entries, string password)
        {
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            var files = new JArray();
            using (Aes aes = Aes.Create())
            using (FileStream file = File.Create(path))
            {
                aes.Key = SHA256.HashData(Encoding.ASCII.GetBytes(password));
                aes.IV = iv;
                foreach ((string name, string source) in entries)
                {
                    long offset = file.Position;
                    using (var crypto = new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
                    using (var gzip = new GZipStream(crypto, CompressionLevel.Optimal, true))
                    {
                        if (source != null)
                        {
                            using (FileStream input = File.OpenRead(source))
                            {
                                input.CopyTo(gzip);
                            }
                        }
                    }

                    files.Add(new JObject
                    {
                        ["name"] = name,
                        ["type"] = "regular",
                        ["offset"] = offset,
                        ["size"] = file.Position - offset
                    });
                }
            }

            return new JObject
            {
                ["version"] = "1.0.0",
                ["encryptionType"] = "aes",
                ["compression"] = "gzip",
                ["iv"] = Convert.ToBase64String(iv),
                ["files"] = files
            };
        }

        private static List<string> GetChunkHashes(string path, long chunkSize)
        {
            var hashes = new List<string>();
            var buffer = new byte[chunkSize];
            using (FileStream file = File.OpenRead(path))
            {
                int read;
                while ((read = file.ReadAtLeast(buffer, buffer.Length, false)) > 0)
                {
                    hashes.Add(xxHash32.ComputeHash(buffer, read, 42).ToString("x8"));
                }
            }

            return hashes;
        }

        private static void RunRdiff(params string[] args)
        {
            var startInfo = new ProcessStartInfo("rdiff") { RedirectStandardError = true };
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("rdiff " + string.Join(" ", args) + " failed: " + error);
                }
            }
        }
    }
}
