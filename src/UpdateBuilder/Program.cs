using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateBuilder
{
    /// <summary>
    /// Linea de comandos: build (genera Update.info) y read (lo lista).
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Uso: UpdateBuilder build <carpetaOrigen> <Update.info> [archivoExcluido ...] | read <Update.info>";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 3 && args[0] == "build")
                    return Build(args);
                if (args.Length == 2 && args[0] == "read")
                    return Read(args[1]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
            Console.Error.WriteLine(Usage);
            return 1;
        }

        private static int Build(string[] args)
        {
            var opts = new UpdateInfoBuilder.Options
            {
                SourceFolder = args[1],
                OutputPath = args[2],
                Exclusions = args.Length > 3
                    ? new HashSet<string>(args.Skip(3).Select(a => a.ToLowerInvariant()))
                    : null
            };

            int totalFiles = 0;
            long totalSize = 0;
            UpdateInfoBuilder.Build(opts, p =>
            {
                Console.WriteLine($"[{p.FilesScanned}/{p.TotalFiles}] {p.CurrentFile} {p.CurrentHash}");
                totalFiles = p.TotalFiles;
                totalSize = p.TotalSize;
            });
            Console.WriteLine($"Update.info generado: {opts.OutputPath} ({totalFiles} archivos, {totalSize} bytes)");
            return 0;
        }

        private static int Read(string path)
        {
            var entries = UpdateInfoBuilder.Read(path, out int totalCount, out long totalSize);
            Console.WriteLine($"Archivos: {totalCount}  Tamaño total: {totalSize} bytes");
            foreach (var e in entries)
                Console.WriteLine($"{e.Path}  {e.Hash}  {e.Size}");
            return 0;
        }
    }
}
