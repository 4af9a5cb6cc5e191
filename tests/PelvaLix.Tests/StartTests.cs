/*
 * Runs the program's entry point on inputs that stop before any document is saved: no arguments, a
 * missing input file, no separator, missing headers, a body line without a tab. It also covers the
 * licence check that refuses the key a valid input reaches. Errors are either printed as text or,
 * when a .pdb file lies beside the program, rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PelvaLix.Tests
{
    /// <summary>
    /// The jobs that end before the licence, and the licence itself.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void NoArgumentsPrintsTheUsage()
        {
            using (var run = new TestRun())
            {
                // With no arguments, the usage line naming the three parameters is printed.
                var output = run.Main();

                Assert.Contains("ERROR: Missing parameters.", output);
                Assert.Contains("<input_file> <output_file> <font>", output);
            }
        }

        [Fact]
        public void AMissingInputFileIsNamed()
        {
            using (var run = new TestRun())
            {
                var output = run.Main(run.PathOf("absent.txt"), run.PathOf("out.pdf"));

                Assert.Contains("ERROR: File " + run.PathOf("absent.txt") + " does not exist.", output);
            }
        }

        [Fact]
        public void AnInputWithoutSeparatorPrintsTheTemplateAndFails()
        {
            using (var run = new TestRun())
            {
                // Without the "===" separator, no headers are found; the program prints a template
                // of the expected captions and then the error.
                var input = run.Input("report.txt", TestRun.SampleLines.Where(line => line != "===").ToArray());

                var output = run.Main(input, run.PathOf("out.pdf"));

                // The template's lines are joined by "\r\n" whatever the platform, so the literal
                // is used here rather than Environment.NewLine.
                Assert.Contains("Title_caption:\r\nOperator_caption:", output);
                Assert.EndsWith("There has been an error: Input file has no headers!", output.Trim());
            }
        }

        [Fact]
        public void MissingHeadersAreNamed()
        {
            using (var run = new TestRun())
            {
                // Two header lines are dropped, so the message lists both, comma-separated, in the
                // order checked.
                var input = run.Input("report.txt", TestRun.SampleLines.Where(line => !line.StartsWith("Model_value") && !line.StartsWith("Page_caption")).ToArray());

                var output = run.Main(input, run.PathOf("out.pdf"));

                Assert.Contains("ERROR: Missing headers: Model_value, Page_caption" + Environment.NewLine, output);
                // A missing header is reported on its own and is not wrapped in the general error
                // message.
                Assert.DoesNotContain("There has been an error", output);
            }
        }

        [Fact]
        public void AValidInputEndsInTheLicenceRefusal()
        {
            using (var run = new TestRun())
            {
                var output = run.Main(run.Input("report.txt"), run.PathOf("out.pdf"));

                Assert.Contains("Reading " + run.PathOf("report.txt") + "...", output);
                // A valid input gets as far as the licence, where the key is refused and the error
                // is printed, not thrown.
                Assert.Contains("There has been an error: The licence key \"YOUR-LICENSE-KEY\" is not valid.", output);
            }
        }

        [Fact]
        public void ErrorsAreRethrownBesideThePdb()
        {
            using (var run = new TestRun())
            {
                var name = AppDomain.CurrentDomain.FriendlyName;
                // A .pdb named like the running program (its FriendlyName without the last
                // extension) is placed in the run folder; its presence makes the error propagate.
                File.WriteAllText(run.PathOf(name.Substring(0, name.LastIndexOf('.')) + ".pdb"), "");

                // run.Main surfaces the rethrown error as a TargetInvocationException, so the
                // licence message is read from its inner exception.
                var error = Assert.Throws<TargetInvocationException>(() => run.Main(run.Input("report.txt"), run.PathOf("out.pdf")));

                Assert.Contains("licence key", error.InnerException.Message);
            }
        }

        [Fact]
        public void ABodyLineWithoutTabNamesTheFileAndLine()
        {
            using (var run = new TestRun())
            {
                var input = run.Input("report.txt", TestRun.SampleLines.Concat(new[] { "no tab here" }).ToArray());

                // The error is thrown while the licensed report is built from the input, before
                // Save is called.
                var error = Assert.Throws<Exception>(() => TestRun.Licensed(input, run.PathOf("out.pdf")));

                Assert.Contains("ERROR in file " + input + " in line " + (TestRun.SampleLines.Length + 1) + ".", error.Message);
            }
        }
    }
}
