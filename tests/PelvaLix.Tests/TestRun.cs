using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GemBox.Document;
using Xunit;

// The tests share the console and Report's static font.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaLix.Tests
{
    /// <summary>
    /// Runs the program as it joins itself, in a folder of its own with the sample input.
    /// </summary>
    internal sealed class TestRun : IDisposable
    {
        /// <summary>
        /// The repository's root folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Sample = Path.Combine(Root, "examples", "report.txt");
        public static readonly string[] SampleLines = File.ReadAllLines(Sample);

        public TestRun()
        {
            Folder = Path.Combine(Path.GetTempPath(), "pelvalix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>
        /// Writes an input file: the sample's bytes, or the given lines.
        /// </summary>
        public string Input(string name, params string[] lines)
        {
            var path = PathOf(name);
            if (lines.Length == 0)
            {
                File.Copy(Sample, path, true);
            }
            else
            {
                File.WriteAllLines(path, lines);
            }
            return path;
        }

        /// <summary>
        /// The sample with 60 more plain rows: a report of two pages.
        /// </summary>
        public string LongInput() =>
            Input("long.txt", SampleLines.Concat(Enumerable.Range(1, 60).Select(i => "\tMeasurement " + i + "      OK")).ToArray());

        /// <summary>
        /// Program.Main with these arguments, run in the folder; returns what it printed.
        /// </summary>
        public string Main(params string[] args)
        {
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Folder;
            try
            {
                return Capture(() => typeof(Report).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        public static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Begins behind the licence: Report's real constructor runs on an uninitialised object
        /// and ends in the licence refusal; then the same object gets what the constructor does
        /// after SetLicense.
        /// </summary>
        public static Report Licensed(params string[] args)
        {
            var report = (Report)FormatterServices.GetUninitializedObject(typeof(Report));
            var constructor = typeof(Report).GetConstructor(new[] { typeof(string[]) });
            var refusal = Assert.Throws<TargetInvocationException>(() => Capture(() => constructor.Invoke(report, new object[] { args })));
            Assert.Contains("licence key", refusal.InnerException.Message);

            var document = new DocumentModel();
            var section = new Section(document);
            document.Sections.Add(section);
            Set(report, "_document", document);
            Set(report, "_section", section);
            try
            {
                Capture(() => Call(report, "CreateHeaderAndFooter"));
                Capture(() => Call(report, "CreateBody"));
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            report.IsDone = true;
            return report;
        }

        public static void Set(Report report, string field, object value) =>
            typeof(Report).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(report, value);

        public static void Call(Report report, string method) =>
            typeof(Report).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(report, null);

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "examples", "report.txt")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
