using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UpdateBuilder.Tests
{
    // Una sola clase: las pruebas cambian Console.Out y no deben correr en paralelo.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives every test its own folder, since xUnit creates a new
        /// class instance per test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ub_" + Guid.NewGuid().ToString("N"));
        private readonly string _src;
        private readonly string _info;

        public ProgramTests()
        {
            _src = Path.Combine(_root, "client");
            _info = Path.Combine(_root, "out", "Update.info");
            Directory.CreateDirectory(Path.Combine(_src, "sub"));
        }

        public void Dispose()
        {
            // The recursive delete also removes the built Update.info under "out".
            Directory.Delete(_root, true);
        }

        private void Write(string rel, string content)
        {
            File.WriteAllText(Path.Combine(_src, rel), content);
        }

        private static (int Code, string Out) Run(params string[] args)
        {
            var oldOut = Console.Out;
            var oldErr = Console.Error;
            var sw = new StringWriter();
            // Both streams go to one writer so error text can be checked the same way; finally
            // restores them even if Main throws.
            Console.SetOut(sw);
            Console.SetError(sw);
            try { return (Program.Main(args), sw.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        }

        [Fact]
        public void Build_WritesUpdateInfo_ThatReadGivesBack()
        {
            Write("a.txt", "hola");
            Write(Path.Combine("sub", "b.txt"), "123456789");

            var (code, output) = Run("build", _src, _info);

            Assert.Equal(0, code);
            Assert.Contains("[2/2] ", output);
            // 13 is the 4 bytes of "hola" plus the 9 of "123456789".
            Assert.Contains("(2 archivos, 13 bytes)", output);
            // The entries are sorted ordinally below so the check does not depend on file
            // enumeration order.
            var entries = UpdateInfoBuilder.Read(_info, out int count, out long size);
            Assert.Equal(2, count);
            Assert.Equal(13, size);
            // CRC-32 IEEE en big-endian: "123456789" da CBF43926.
            Assert.Equal(new[] { "a.txt 6FA0F988 4", "sub\\b.txt CBF43926 9" },
                entries.Select(e => e.Path + " " + e.Hash + " " + e.Size).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void Read_PrintsTotalsAndEntries()
        {
            Write("a.txt", "hola");
            Write(Path.Combine("sub", "b.txt"), "123456789");
            Run("build", _src, _info);

            var (code, output) = Run("read", _info);

            Assert.Equal(0, code);
            Assert.Contains("Archivos: 2", output);
            Assert.Contains("13 bytes", output);
            Assert.Contains("sub\\b.txt  CBF43926  9", output);
            Assert.Contains("a.txt  6FA0F988  4", output);
        }

        [Fact]
        public void Read_HandlesPathsWithTwoByteLengthPrefix()
        {
            // 200 caracteres: el prefijo de longitud empieza con 0xC8, que no es texto.
            string name = new string('x', 196) + ".txt";
            // 196 chars plus ".txt" makes 200, above 127, so the length prefix needs two bytes: C8
            // 01.
            Write(name, "abc");

            Run("build", _src, _info);

            Assert.Equal(name, UpdateInfoBuilder.Read(_info, out _, out _).Single().Path);
        }

        [Fact]
        public void Build_ExclusionsIgnoreCaseInAnySubfolder()
        {
            Write("Skip.TXT", "x");
            Write(Path.Combine("sub", "skip.txt"), "y");
            Write(Path.Combine("sub", "keep.txt"), "z");

            // The mixed-case argument must drop both Skip.TXT and sub\skip.txt, leaving only
            // keep.txt.
            Assert.Equal(0, Run("build", _src, _info, "SKIP.txt").Code);

            var entries = UpdateInfoBuilder.Read(_info, out int count, out _);
            Assert.Equal(1, count);
            Assert.Equal("sub\\keep.txt", entries.Single().Path);
        }

        [Fact]
        public void ErrorsAndWrongArguments_ExitWithOne()
        {
            var missing = Run("build", Path.Combine(_root, "nope"), _info);
            Assert.Equal(1, missing.Code);
            Assert.Contains("Carpeta no existe", missing.Out);
            // The missing folder throws before File.Create, so no output file is left.
            Assert.False(File.Exists(_info));

            var wrong = Run("build", _src);
            Assert.Equal(1, wrong.Code);
            // Build with only a folder and no output path is too few arguments and prints the
            // usage text.
            Assert.StartsWith("Uso:", wrong.Out);
        }
    }
}
