/*
 * Tests the untabify console program end to end by loading its assembly and invoking its entry
 * point with argument arrays, inside a temp folder made per test instance and deleted by Dispose.
 * Write lays down input files, creating any subfolders first, and Run swaps Console.Out and the
 * current directory around the call, restoring both afterwards and returning the captured text.
 * Each test then checks the rewritten file contents and the printed summaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Untabifier.Tests {
    // All tests sit in one class so xunit runs them one at a time: each swaps Console.Out.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// xunit builds a new instance for every test, so each test starts with an empty folder of
        /// its own.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("untabify").FullName;

        public void Dispose() {
            Directory.Delete(dir, true);
        }

        // Runs the program's own entry point in the temp folder and returns what it printed.
        string Run(params string[] args) {
            TextWriter console = Console.Out;
            string cwd = Directory.GetCurrentDirectory();
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Directory.SetCurrentDirectory(dir);
            try {
                // Wrapping args in an object[] passes the array as the entry point's single
                // parameter instead of spreading it. Relative paths in args resolve against dir
                // because the current directory was switched just before.
                Assembly.Load("untabify").EntryPoint.Invoke(null, new object[] { args });
            } finally {
                // Restoring in finally keeps a throwing run from leaving later tests writing into
                // this StringWriter or inside a deleted folder.
                Directory.SetCurrentDirectory(cwd);
                Console.SetOut(console);
            }
            return output.ToString();
        }

        string Write(string name, string text) {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void NamedFilesHaveEachTabReplacedAndCounted() {
            string a = Write("a.txt", "\tx\ty\n");
            string b = Write("b.txt", "z\t\n");

            // Stripping \r lets the expectations use \n whatever newline the platform prints. With
            // -t2, "\tx\ty\n" has two tabs, each becoming two spaces: "  x  y\n".
            string output = Run("-t2", "a.txt", "b.txt").Replace("\r", "");

            Assert.Equal("  x  y\n", File.ReadAllText(a));
            Assert.Equal("z  \n", File.ReadAllText(b));
            Assert.Contains(a + ":\nReplaced 2 tabs:", output);
            Assert.Contains(b + ":\nReplaced 1 tabs:", output);
        }

        [Fact]
        public void FolderSearchConvertsMatchingFilesInEverySubfolder() {
            string top = Write("src/main.cpp", "\tint x;\n");
            string nested = Write("src/lib/util.cpp", "\t\treturn;\n");
            string other = Write("src/notes.txt", "\tnote\n");

            // No -t is given, yet each tab becomes four spaces. The two tallies are one line per
            // folder: src holds main.cpp and notes.txt (1/2), and src/lib holds util.cpp (1/1).
            string output = Run("-m*.cpp", "src");

            Assert.Equal("    int x;\n", File.ReadAllText(top));
            Assert.Equal("        return;\n", File.ReadAllText(nested));
            Assert.Equal("\tnote\n", File.ReadAllText(other));
            Assert.Contains("Files matched:  1/2", output);
            Assert.Contains("Files matched:  1/1", output);
        }

        [Fact]
        public void HelpPrintsWithHelpArgumentOrNoArguments() {
            Assert.Contains("================= HELP =================", Run("help"));
            Assert.Contains("================= HELP =================", Run());
        }

        [Fact]
        public void FolderSearchWithoutMatchConvertsEveryFile() {
            string first = Write("data/a.cpp", "\ta\n");
            string second = Write("data/b", "\tb\n");

            // data/b has no extension, yet it is still converted when no -m filter is given.
            Run("-t1", "data");

            Assert.Equal(" a\n", File.ReadAllText(first));
            Assert.Equal(" b\n", File.ReadAllText(second));
        }

        [Fact]
        public void ZeroTabSizeDeletesTabsPastFirstBlockAndTruncates() {
            // 400 lines of 8 characters make 3200. With -t0 every tab is dropped, and the exact
            // equality means the shorter result must leave none of the longer original's trailing
            // text behind.
            string text = string.Concat(Enumerable.Repeat("abc\tdef\n", 400));
            string path = Write("long.txt", text);

            Run("-t0", "long.txt");

            Assert.Equal(text.Replace("\t", ""), File.ReadAllText(path));
        }

        [Fact]
        public void BadArgumentsPrintErrorsAndTheRunGoesOn() {
            string path = Write("a.txt", "\tx\n");

            // Each bad argument gets its own error line, and a.txt is still converted at the
            // default width of four.
            string output = Run("-tx", "-m", "missing", "a.txt");

            Assert.Contains("ERROR: Unable to parse change in tab size", output);
            Assert.Contains("ERROR: Match argument must not be empty", output);
            Assert.Contains("ERROR: Argument is neither a valid directory or file: missing", output);
            Assert.Equal("    x\n", File.ReadAllText(path));
        }
    }
}
