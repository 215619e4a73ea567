/*
 * Drives CSharpUpdater for tests in two ways. Run builds a new updater over the shared
 * Configuration and Parameters, with the Batch itself as listener, so every logged message lands
 * in Messages. RunProgram goes through Program.Main instead: it writes the scripts, a response
 * file and a JSON config into a new temporary folder and captures what Main prints. By default,
 * Parameters reference the running runtime's System.Runtime.dll and core library plus the engine
 * stub assembly, and the static helpers build type and member specs from dotted names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;

namespace CSharpUpdater.Tests
{
    /// <summary>
    /// Runs scripts through CSharpUpdater as the program does, against the running runtime and the
    /// engine stand-in, and keeps what it logs.
    /// </summary>
    internal class Batch : IAPIUpdaterListener
    {
        /// <summary>
        /// The folder of the loaded core library, where System.Runtime.dll is looked for.
        /// </summary>
        public static readonly string Runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
        /// <summary>
        /// The assembly holding GameEngine.Player, which is the engine stub compiled into the
        /// tests.
        /// </summary>
        public static readonly string Engine = typeof(GameEngine.Player).Assembly.Location;

        public readonly ConfigurationProvider Configuration = new ConfigurationProvider();
        public readonly UpdaterParameters Parameters = new UpdaterParameters();
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Replaced on each Run, so after a run it exposes that run's counts such as
        /// VisitedSourcesCount.
        /// </summary>
        public CSharpUpdater Updater;

        public Batch(bool referenceEngine = true)
        {
            foreach (var path in new[] { Path.Combine(Runtime, "System.Runtime.dll"), typeof(object).Assembly.Location })
                Parameters.References.Add(new AssemblyReference { AssemblyPath = path });
            if (referenceEngine)
                Parameters.References.Add(new AssemblyReference { AssemblyPath = Engine });
        }

        /// <summary>
        /// Messages are never cleared, so Log holds the messages of every run made by this Batch.
        /// </summary>
        public string Log => string.Join("\n", Messages);

        /// <summary>
        /// The scripts are named Script0.cs, Script1.cs...; gives the updated ones.
        /// </summary>
        public IList<SourceFile> Run(bool force, params string[] scripts)
        {
            var inputs = scripts.Select((script, i) => new SourceFile { FileName = $"Script{i}.cs", Contents = script }).ToArray();
            // Configuration and Parameters are read when Run is called, so rules must be added
            // before it; this updater is not disposed.
            Updater = new CSharpUpdater(Configuration, force, this);
            return Updater.Update(inputs, Parameters);
        }

        /// <summary>
        /// The updated text of one script, or null when it was not updated.
        /// </summary>
        public string Update(string script) => Run(false, script).SingleOrDefault()?.Contents;

        /// <summary>
        /// Runs the program in a new folder holding the scripts, with a response file of the
        /// options and the scripts' paths; gives the folder and what the program printed.
        /// </summary>
        public static (string Folder, string Output, int ExitCode) RunProgram(string configJson, string[] options, string[] scripts, params string[] extraArguments)
        {
            // The folder is left in place after the run and returned to the caller.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var paths = scripts.Select((script, i) => Path.Combine(folder, $"Script{i}.cs")).ToArray();
            for (var i = 0; i < scripts.Length; i++)
                File.WriteAllText(paths[i], scripts[i]);
            // The engine assembly is not listed here; a caller can add it only through options.
            var references = new[] { Path.Combine(Runtime, "System.Runtime.dll"), typeof(object).Assembly.Location }.Select(path => "-r:" + path);
            // The response file holds the references first, then the options, then the script
            // paths.
            File.WriteAllLines(Path.Combine(folder, "batch.rsp"), references.Concat(options).Concat(paths));
            File.WriteAllText(Path.Combine(folder, "config.json"), configJson);

            var output = new StringWriter();
            var console = Console.Out;
            // Only standard output is captured, so the usage text Main writes to Console.Error is
            // not in Output.
            Console.SetOut(output);
            try
            {
                // Output goes to an "out" folder inside the temporary folder; extraArguments can
                // add "--force".
                var exitCode = Program.Main(new[] { Path.Combine(folder, "batch.rsp"), Path.Combine(folder, "config.json"), Path.Combine(folder, "out") }.Concat(extraArguments).ToArray());
                return (folder, output.ToString(), exitCode);
            }
            finally
            {
                // Runs even when Main throws, so later tests print to the real console again.
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Keys must match the ConfigurationProvider and TypeReferenceSpec property names, since
        /// the JSON is bound to them by name.
        /// </summary>
        public const string SwordToWeapon = "{ \"TypesToReplace\": [ { \"Source\": { \"Namespace\": \"GameEngine\", \"EntityName\": \"Sword\" }, \"Target\": { \"Namespace\": \"GameEngine\", \"EntityName\": \"Weapon\" } } ] }";

        public static TypeReferenceSpec Type(string fullName)
        {
            var dot = fullName.LastIndexOf('.');
            // Splits at the last dot: "GameEngine.Player" gives namespace "GameEngine" and name
            // "Player"; a name with no dot makes dot -1, and the range then throws.
            return new TypeReferenceSpec(null, fullName[..dot], fullName[(dot + 1)..]);
        }

        public static MemberReferenceSpec Method(string type, string name, params string[] parameterTypes)
            => new MemberReferenceSpec(Type(type), name, null, true, parameterTypes.Select(Type).ToArray());

        /// <summary>
        /// IsMethod is false, so Matches ignores parameters for this spec.
        /// </summary>
        public static MemberReferenceSpec Property(string type, string name) => new MemberReferenceSpec(Type(type), name, null);

        void IAPIUpdaterListener.Log(LogLevel level, string format, params object[] args)
        {
            // The lock keeps concurrent Log calls from adding to Messages at once; as in Program's
            // listener, formatting happens only when arguments are given.
            lock (Messages)
                Messages.Add($"{level}: {(args is { Length: > 0 } ? string.Format(format, args) : format)}");
        }

        public void Dispose()
        {
        }
    }
}
