/*
 * Replaces each tab byte in the chosen files with a fixed run of space bytes and rewrites each
 * file in place. Main reads the arguments in one pass and sorts them into a tab size, wildcard
 * filters, named files and directories. It then walks the directories breadth-first and adds every
 * file whose name matches a filter to the list that already holds the named files. Each file in
 * that list then goes to replace, which builds the converted content in memory before overwriting
 * the file. Named files skip the filters, and only files found by searching directories are
 * filtered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Untabifier {
    class Program {
        static void Main(string[] args) {
            Queue<DirectoryInfo> dirs = new Queue<DirectoryInfo>();
            List<FileInfo> files = new List<FileInfo>();
            List<Regex> matches = new List<Regex>();
            // With no arguments the help text is printed, but the run still goes on with empty
            // lists and so does no work.
            bool printHelp = (args.Length < 1);

            int tabSize = 4;
            int value;

            // Checks are tried in order, so an argument starting with "-t" or "-m", or equal to
            // "help", is never taken as a path, even if such a file exists.
            foreach (string arg in args) {
                if(arg.StartsWith("-t")) {
                    // "-t2" sets the size to 2, and "-t0" deletes tabs outright; a bad or negative
                    // value keeps the earlier size and only prints an error.
                    if(int.TryParse(arg.Substring(2), out value) && value >= 0) {
                        tabSize = value;
                    } else {
                        Console.WriteLine("ERROR: Unable to parse change in tab size");
                    }
                } else if(arg.StartsWith("-m")) {
                    // Converts a wildcard into an anchored regex: "*.cpp" becomes "^(.*)\.cpp$".
                    // Only '*' and '.' are translated, so other regex characters keep their regex
                    // meaning; a pattern that is not a valid regex is reported as an error.
                    string filter = "^";

                    for(int i = 2; i < arg.Length; i++) {
                        switch(arg[i]) {
                            case '*':
                                filter += "(.*)";
                                break;
                            case '.':
                                filter += "\\.";
                                break;
                            default:
                                filter += arg[i];
                                break;
                        }
                    }
                    filter += "$";

                    // A bare "-m" builds the filter "^$" but drops it and reports an error
                    // instead.
                    if(arg.Length > 2) {
                        try {
                            matches.Add(new Regex(filter));
                        } catch(ArgumentException) {
                            Console.WriteLine("ERROR: Match argument is not a valid pattern: {0}", arg);
                        }
                    } else {
                        Console.WriteLine("ERROR: Match argument must not be empty");
                    }
                } else if(arg == "help") {
                    printHelp = true;
                } else if(File.Exists(arg)) {
                    files.Add(new FileInfo(arg));
                } else if(Directory.Exists(arg)) {
                    dirs.Enqueue(new DirectoryInfo(arg));
                } else {
                    Console.WriteLine("ERROR: Argument is neither a valid directory or file: {0}", arg);
                }
            }

            // With no "-m" given, ".+" matches any non-empty name, so every file in the searched
            // directories is taken.
            if(matches.Count < 1) {
                matches.Add(new Regex(".+"));
            }

            if(printHelp) {
                Console.Write("\r\n"+
                    "================= HELP =================\r\n"+
                    "untabify \r\n"+
                    "    <-t<TABSIZE>>\r\n"+
                    "    <-m<MATCH_OPTION>>\r\n"+
                    "    <files|directories>\r\n\r\n"+
                    "-t<TABSIZE> -> Change number of spaces\r\n"+
                    "               that replace a tab to\r\n"+
                    "               TABSIZE\r\n"+
                    "-m<MATCH_OPTION> -> Add a new matching\r\n"+
                    "                    for files when\r\n"+
                    "                    searching folders\r\n\r\n"+
                    "Examples:\r\n"+
                    "untabify -m*.cpp src\r\n"+
                    "untabify -m*.yml.* data\\yml bin\\yml\r\n"+
                    "untabify -t4 main.cpp\r\n"+
                    "untabify -t2 -m*.asm entry.asm src\\proc\r\n");
            }

            Console.Write("\r\n\r\n"+
                "=============== OPTIONS ================\r\n"+
                "Tab Size: {0}\r\n", tabSize);
            Console.WriteLine("Files:");
            foreach(FileInfo f in files) {
                Console.WriteLine(f.FullName);
            }

            Console.Write("\r\n\r\n"+
                "============== SEARCHING ===============\r\n");
            
            Console.WriteLine("Directories:");
            foreach(DirectoryInfo d in dirs) {
                Console.WriteLine(d.FullName);
            }
            
            Console.WriteLine("Match options (regex form):");
            foreach(Regex m in matches) {
                Console.WriteLine(m);
            }

            // Each dequeued directory puts its subdirectories at the back of the queue, so the
            // whole tree under every given directory is searched, level by level.
            while(dirs.Count > 0) {
                DirectoryInfo current = dirs.Dequeue();
                Console.WriteLine("Searching in:   {0}", current.FullName);

                FileInfo[] currentFiles = current.GetFiles();
                int count = 0;

                foreach(FileInfo f in currentFiles) {
                    // The break adds a file once per visit even if several filters match it. A
                    // file reached twice, for example by naming it and its directory, is listed
                    // twice; the second pass finds no tabs left.
                    foreach(Regex r in matches) {
                        if(r.IsMatch(f.Name)) {
                            count++;
                            files.Add(f);
                            break;
                        }
                    }
                }
                Console.WriteLine("Files matched:  {0}/{1}", count, currentFiles.Length);

                DirectoryInfo[] subdirs = current.GetDirectories();
                Console.WriteLine("Subdirectories: {0}", subdirs.Length);
                foreach(DirectoryInfo d in subdirs) {
                    dirs.Enqueue(d);
                }
            }
            Console.Write("\r\n\r\n"+
                "============== REPLACING ===============\r\n");
            foreach(FileInfo f in files) {
                Console.WriteLine("{0}:", f.FullName);
                Console.WriteLine("Replaced {0} tabs:", replace(f, tabSize));
            }
        }

        /// <summary>
        /// Returns the number of tab bytes replaced. Each tab becomes exactly tabSize spaces,
        /// whatever its column: with tabSize 4, "ab\tc" becomes "ab    c", not "ab  c" aligned to
        /// the next stop.
        /// </summary>
        static int replace(FileInfo f, int tabSize) {
            int count = 0;
            byte[] data = new byte[1024];
            byte[] spaces = new byte[tabSize];
            for(int i = 0; i < tabSize; i++) {
                spaces[i] = (byte)' ';
            }

            long pos = 0;
            using(MemoryStream mem = new MemoryStream()) {
                using (FileStream read = f.OpenRead()) {
                    // Works on raw bytes in 1024-byte blocks, so a tab is any byte equal to 9,
                    // whatever the file's text encoding.
                    for(; pos < read.Length; pos += data.Length) {
                        int numberOfBytesRead = read.Read(data, 0, data.Length);
                        for(int i = 0; i < numberOfBytesRead; i++) {
                            if(data[i]=='\t') {
                                mem.Write(spaces, 0, tabSize);
                                count++;
                            } else {
                                mem.WriteByte(data[i]);
                            }
                        }
                    }
                }
                // The whole result is held in memory before the file is opened for writing,
                // because writing while still reading the same file would overwrite bytes not yet
                // read.
                using (FileStream write = f.OpenWrite()) {
                    write.Position = 0;
                    mem.WriteTo(write);
                    // OpenWrite does not truncate, so when the output is shorter than the old
                    // content, as with tabSize 0, the old trailing bytes would remain without
                    // this.
                    write.SetLength(mem.Length);
                }
            }

            return count;
        }
    }
}
