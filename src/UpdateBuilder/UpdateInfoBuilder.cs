/*
 * Writes and reads a list of files in which every text value is XOR-scrambled character by
 * character and stored as a length-prefixed BinaryWriter string. Build walks the source folder
 * through EnumerateFiles and CollectFiles. It writes a header with the file count and the total
 * byte size, then one record per file: relative path with backslashes, uppercase hex CRC32, and
 * size. Read expects that same order of strings and rebuilds the header values and FileEntry
 * records, reversing the XOR with the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UpdateBuilder
{
    /// <summary>
    /// Generador de Update.info en C#.
    /// <list type="bullet">
    /// <item>XOR 99 por caracter</item>
    /// <item>CRC32 en hex uppercase con padding 2</item>
    /// <item>Estructura: XOR(total) + XOR(size) + loop{XOR(path)+XOR(hash)+XOR(size)}</item>
    /// </list>
    /// </summary>
    public class UpdateInfoBuilder
    {
        /// <summary>
        /// Applied to each UTF-16 char, so the scrambled text keeps its length and BinaryWriter can
        /// store it as an ordinary string.
        /// </summary>
        private const uint XorKey = 99;

        /// <summary>
        /// XOR con clave 99 cada char.
        /// </summary>
        public static string XorEncrypt(string s)
        {
            // For example, 'A' is 65, and 65 ^ 99 gives 34, the double-quote char. Applying 99
            // again gives back 65.
            char[] ch = s.ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                ch[i] = (char)(ch[i] ^ XorKey);
            return new string(ch);
        }

        public static string XorDecrypt(string s)
        {
            return XorEncrypt(s); // XOR simetrico
        }

        /// <summary>
        /// Build mutates and passes the same instance to the callback after every file, so a
        /// handler that keeps it sees only the latest values.
        /// </summary>
        public class Progress
        {
            public int FilesScanned;
            public int TotalFiles;
            public long TotalSize;
            public string CurrentFile;
            public string CurrentHash;
        }

        public class Options
        {
            public string SourceFolder;
            public string OutputPath;
            /// <summary>
            /// Entries are compared with lowercased file names, so the set must hold lowercase
            /// names without folders. Directories themselves are never excluded.
            /// </summary>
            public HashSet<string> Exclusions; // null = sin exclusiones
        }

        /// <summary>
        /// Enumera todos los archivos de una carpeta recursivamente.
        /// No incluye subcarpetas vacias.
        /// </summary>
        public static List<string> EnumerateFiles(string sourceFolder, HashSet<string> exclusions)
        {
            var result = new List<string>();
            // Files come before subfolders at each level, and that order becomes the record order
            // in the output.
            CollectFiles(sourceFolder, sourceFolder, exclusions, result);
            return result;
        }

        private static void CollectFiles(string baseFolder, string current, HashSet<string> exclusions, List<string> output)
        {
            foreach (string f in Directory.GetFiles(current))
            {
                // The path is cut after the base folder and one separator is skipped. For base
                // "C:\src" and file "C:\src\a\b.txt", start goes from 6 to 7 and rel is "a\b.txt".
                int start = baseFolder.Length;
                if (start < f.Length && (f[start] == '\\' || f[start] == '/'))
                    start++;
                string rel = f.Substring(start);
                string fileName = Path.GetFileName(f);
                if (exclusions == null || !exclusions.Contains(fileName.ToLowerInvariant()))
                {
                    output.Add(rel);
                }
            }
            foreach (string d in Directory.GetDirectories(current))
                CollectFiles(baseFolder, d, exclusions, output);
        }

        /// <summary>
        /// Genera Update.info completo.
        /// </summary>
        public static void Build(Options opts, Action<Progress> onProgress)
        {
            if (!Directory.Exists(opts.SourceFolder))
                throw new DirectoryNotFoundException("Carpeta no existe: " + opts.SourceFolder);

            var files = EnumerateFiles(opts.SourceFolder, opts.Exclusions);

            // The total must be known before any record, because it is written in the header ahead
            // of the entries.
            long totalSize = 0;
            foreach (string rel in files)
            {
                totalSize += new FileInfo(Path.Combine(opts.SourceFolder, rel)).Length;
            }

            string dir = Path.GetDirectoryName(opts.OutputPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // File.Create truncates any existing output. The count and total size must be the
            // first two strings, because Read parses them first.
            using (var fs = File.Create(opts.OutputPath))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(XorEncrypt(files.Count.ToString()));
                bw.Write(XorEncrypt(totalSize.ToString()));

                var p = new Progress { TotalFiles = files.Count, TotalSize = totalSize };
                foreach (string rel in files)
                {
                    string full = Path.Combine(opts.SourceFolder, rel);
                    string hash = ComputeCrc32Hex(full);
                    long size = new FileInfo(full).Length;

                    // Separators are normalized to backslashes, so output made on any platform
                    // stores paths in the same form.
                    string pathWin = rel.Replace('/', '\\');

                    bw.Write(XorEncrypt(pathWin));
                    bw.Write(XorEncrypt(hash));
                    bw.Write(XorEncrypt(size.ToString()));

                    p.FilesScanned++;
                    p.CurrentFile = pathWin;
                    p.CurrentHash = hash;
                    if (onProgress != null) onProgress(p);
                }
            }
        }

        /// <summary>
        /// Calcula el CRC32 del archivo.
        /// Retorna el hash en hex uppercase.
        /// </summary>
        private static string ComputeCrc32Hex(string filePath)
        {
            using (var crc = new Crc32())
            {
                // The whole file is loaded into memory before hashing, so memory use grows with
                // the largest file.
                byte[] data = File.ReadAllBytes(filePath);
                byte[] hash = crc.ComputeHash(data);

                var sb = new StringBuilder(hash.Length * 2);
                // Each byte becomes two uppercase hex digits. For example, byte 0x0A becomes "0A".
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        public class FileEntry
        {
            public string Path;
            public string Hash;
            public long Size;
        }

        /// <summary>
        /// Lee y descifra un Update.info existente.
        /// </summary>
        public static List<FileEntry> Read(string updateInfoPath, out int totalCount, out long totalSize)
        {
            var list = new List<FileEntry>();
            using (var fs = File.OpenRead(updateInfoPath))
            using (var br = new BinaryReader(fs))
            {
                // int.Parse and long.Parse throw if the header does not decode to a number. The
                // count is returned as stored and is not checked against the entries read.
                totalCount = int.Parse(XorDecrypt(br.ReadString()));
                totalSize = long.Parse(XorDecrypt(br.ReadString()));
                // Reading stops at the end of the stream. Each pass consumes exactly three
                // strings, so a file cut off inside a record makes ReadString throw.
                while (fs.Position < fs.Length)
                {
                    // If the size does not parse, TryParse sets Size to 0 and the entry is still
                    // added.
                    var entry = new FileEntry
                    {
                        Path = XorDecrypt(br.ReadString()),
                        Hash = XorDecrypt(br.ReadString()),
                    };
                    // 3er campo (tamaño)
                    long.TryParse(XorDecrypt(br.ReadString()), out entry.Size);
                    list.Add(entry);
                }
            }
            return list;
        }
    }
}
