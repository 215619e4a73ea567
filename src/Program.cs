/*
 * Runs the updater from the command line. The response file is read line by line into source files
 * and UpdaterParameters, the JSON file becomes the ConfigurationProvider, and a CSharpUpdater
 * built from these runs its passes through Update. Each updated file is then written under the
 * output folder by its name as given, and a summary is printed. A wrong argument count or a fourth
 * argument other than "--force" prints usage and returns 2; otherwise Main returns 0, and read,
 * parse or write failures surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;

namespace CSharpUpdater
{
    public static class Program
    {
        private const string Usage = "usage: CSharpUpdater <response-file> <config.json> <output-folder> [--force]";

        public static int Main(string[] args)
        {
            // Example: four arguments ending in "--Force" fail this check, since the flag is
            // compared exactly.
            if (args.Length is < 3 or > 4 || args.Length == 4 && args[3] != "--force")
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var parameters = new UpdaterParameters();
            var inputs = ReadResponseFile(args[0], parameters);
            var configuration = JsonSerializer.Deserialize<ConfigurationProvider>(File.ReadAllText(args[1]));

            // By the check above, a fourth argument is always "--force", so its presence alone
            // turns forcing on.
            using var updater = new CSharpUpdater(configuration, args.Length == 4, new ConsoleListener());
            var updated = updater.Update(inputs, parameters);
            foreach (var file in updated)
            {
                // Path.Join does not let a rooted name replace the folder: "out" and "/src/a.cs"
                // give "out/src/a.cs".
                var path = Path.Join(args[2], file.FileName);
                // GetFullPath comes first so that a bare name like "a.cs" still yields a real
                // directory; GetDirectoryName would give "" for it, which CreateDirectory rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, file.Contents);
                Console.WriteLine("Written: " + path);
            }

            Console.WriteLine($"{updater.VisitedSourcesCount} file(s) visited, {updated.Count} updated.");
            if (updater.SkippedUpdatesInSameProject)
                Console.WriteLine("Some updates were skipped: obsolete members used here are declared in the same project (see the errors above).");
            return 0;
        }

        /// <summary>
        /// One compiler argument a line: -r:/-reference:[alias=]path, -d:/-define:A;B, -out:path,
        /// any other -name, -name+, -name- or -name:value as a feature; every other line is a source
        /// file.
        /// </summary>
        private static SourceFile[] ReadResponseFile(string path, UpdaterParameters parameters)
        {
            var sources = new List<SourceFile>();
            // Lines are trimmed and blank ones skipped; quotes are not removed, so a quoted path
            // is kept with its quotes.
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                // Any line not starting with '-' is read as a source file at once; a missing file
                // throws.
                if (!line.StartsWith('-'))
                {
                    sources.Add(new SourceFile { FileName = line, Contents = File.ReadAllText(line) });
                    continue;
                }

                // Only the first colon splits: "-r:C:\lib.dll" gives name "r" and value
                // "C:\lib.dll".
                var colon = line.IndexOf(':');
                var name = colon < 0 ? line.Substring(1) : line.Substring(1, colon - 1);
                var value = colon < 0 ? "" : line.Substring(colon + 1);
                switch (name)
                {
                    case "r":
                    case "reference":
                        var alias = value.IndexOf('=');
                        // "-r:Core=lib.dll" gives alias "Core" and path "lib.dll"; with no '=',
                        // alias is -1, so Substring(0) keeps the whole value and Aliases stays
                        // null.
                        parameters.References.Add(new AssemblyReference { AssemblyPath = value.Substring(alias + 1), Aliases = alias < 0 ? null : new[] { value.Substring(0, alias) } });
                        break;
                    case "d":
                    case "define":
                        // "-d:A;;B" adds A and B; empty entries are dropped.
                        parameters.Defines.AddRange(value.Split(';', StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "out":
                        parameters.OutputAssemblyPath = value;
                        break;
                    default:
                        // "-unsafe+" sets Features["unsafe"] to "+", "-optimize" sets "", and
                        // "-nowarn:1,2" sets "1,2"; a repeated name keeps its last value.
                        if (colon < 0 && (name.EndsWith('+') || name.EndsWith('-')))
                            parameters.Features[name[..^1]] = name[^1..];
                        else
                            parameters.Features[name] = value;
                        break;
                }
            }

            return sources.ToArray();
        }

        private class ConsoleListener : IAPIUpdaterListener
        {
            public void Log(LogLevel level, string format, params object[] args)
            {
                // Formats only when arguments are given, so a finished message with braces prints
                // as is, after the level name, e.g. "[Warning] ...".
                Console.WriteLine($"[{level}] {(args is { Length: > 0 } ? string.Format(format, args) : format)}");
            }

            public void Dispose()
            {
            }
        }
    }
}
