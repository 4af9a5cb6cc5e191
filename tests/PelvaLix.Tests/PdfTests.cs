/*
 * Saves reports as PDF through the licensed path and reads them back with the external pdftotext
 * and pdffonts tools. The checks cover the sample's header, body and degree sign, a long body
 * whose full header shows only on page 1, the default output name, the body font, replacing an
 * existing file, a custom result block, and the message printed when the PDF is handed to a
 * browser.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PelvaLix.Tests
{
    /// <summary>
    /// The report saved as PDF, behind the licence.
    /// </summary>
    public class PdfTests
    {
        /// <summary>
        /// The text of one page (from 1), or of all pages, as pdftotext lays it out.
        /// </summary>
        internal static string PdfText(string pdf, int page = 0)
        {
            // For page 2 this gives "-f 2 -l 2 ", so pdftotext reads that page only; page 0 gives
            // an empty range and the whole document.
            var range = page > 0 ? "-f " + page + " -l " + page + " " : "";
            // With -layout, cells of a table row stay on one line, which is why the tests match
            // them with \s+ between values; the trailing "-" asks for the text on standard output,
            // which Exec returns.
            return GemBox.Document.PdfWriter.Exec("pdftotext", "-layout " + range + "\"" + pdf + "\" -");
        }

        [Fact]
        public void TheSampleHoldsItsHeaderBodyAndDegreeSign()
        {
            using (var run = new TestRun())
            {
                TestRun.Capture(() => TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.pdf")).Save());

                var text = PdfText(run.PathOf("out.pdf"));
                Assert.Contains("Electrical Safety Test Report", text);
                Assert.Contains("Jane Smith", text);
                Assert.Contains("Building 3, Room 12", text);
                Assert.Contains("ST-2000", text);
                // \s+ allows for however many spaces the layout puts between a caption and its
                // value.
                Assert.Matches(@"Supply voltage\s+230 V", text);
                Assert.Contains("Visual inspection", text);
                Assert.Matches(@"1\s+Insulation\s+PASS", text);
                Assert.Contains("Ambient temperature 23 °C", text);
                // The page number comes from the footer's page field.
                Assert.Matches(@"Page\s*1", text);
            }
        }

        [Fact]
        public void ALongBodyHasTheFullHeaderOnlyOnTheFirstPage()
        {
            using (var run = new TestRun())
            {
                // LongInput is long enough to fill at least two pages, so page 2 can be checked on
                // its own.
                var report = TestRun.Licensed(run.LongInput(), run.PathOf("out.pdf"));

                TestRun.Capture(report.Save);

                var first = PdfText(run.PathOf("out.pdf"), 1);
                var second = PdfText(run.PathOf("out.pdf"), 2);
                Assert.Contains("Jane Smith", first);
                Assert.DoesNotContain("Jane Smith", second);
                // The report title still heads page 2, while the operator's name from the full
                // header does not.
                Assert.Contains("Electrical Safety Test Report", second);
                Assert.Matches(@"Page\s*2", second);
                // Read over all pages, so the last measurement counts wherever it lands.
                Assert.Contains("Measurement 60", PdfText(run.PathOf("out.pdf")));
            }
        }

        [Fact]
        public void OneArgumentSavesAsThePdfOfTheInputName()
        {
            using (var run = new TestRun())
            {
                // With no output argument, the test expects the PDF to be named after the input:
                // report.txt gives report.pdf in the same folder.
                var report = TestRun.Licensed(run.Input("report.txt"));

                TestRun.Capture(report.Save);

                Assert.Contains("Jane Smith", PdfText(run.PathOf("report.pdf")));
            }
        }

        [Fact]
        public void TheThirdArgumentIsTheBodyFont()
        {
            using (var run = new TestRun())
            {
                var report = TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.pdf"), "Liberation Serif");

                TestRun.Capture(report.Save);

                // pdffonts lists the fonts used in the PDF, so the name shows that the third
                // argument reached the body text.
                Assert.Contains("Liberation Serif", GemBox.Document.PdfWriter.Exec("pdffonts", "\"" + run.PathOf("out.pdf") + "\""));
            }
        }

        [Fact]
        public void AnExistingOutputIsReplaced()
        {
            using (var run = new TestRun())
            {
                // A file already at the output path lets the test check both the deletion message
                // and the new content.
                File.WriteAllText(run.PathOf("out.pdf"), "old");
                var report = TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.pdf"));

                var output = TestRun.Capture(report.Save);

                Assert.Contains("Deleting existing " + run.PathOf("out.pdf"), output);
                Assert.Contains("Jane Smith", PdfText(run.PathOf("out.pdf")));
            }
        }

        [Fact]
        public void AResultBlockShowsItsWholeType()
        {
            using (var run = new TestRun())
            {
                // Appends a result block of its own after the sample; the check below expects its
                // number, type and result on one line.
                var input = run.Input("report.txt", TestRun.SampleLines.Concat(new[] { "3 #C0C0FF\tInsulation      OK", "\tInfo" }).ToArray());

                TestRun.Capture(TestRun.Licensed(input, run.PathOf("out.pdf")).Save);

                Assert.Matches(@"3\s+Insulation\s+OK", PdfText(run.PathOf("out.pdf")));
            }
        }

        [Fact]
        public void APdfIsHandedToTheBrowserByItsFullPath()
        {
            // The variable is process-wide, so its value is kept here and restored in finally even
            // when an assertion fails.
            var programFiles = Environment.GetEnvironmentVariable("PROGRAMFILES");
            using (var run = new TestRun())
            {
                var report = TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.pdf"));
                try
                {
                    // With PROGRAMFILES pointing at the run's own folder, the browser lookup finds
                    // nothing and the error is printed.
                    Environment.SetEnvironmentVariable("PROGRAMFILES", run.Folder);
                    var output = TestRun.Capture(report.Save);
                    Assert.Contains("Trying to open file://" + run.PathOf("out.pdf") + " ...", output);
                    Assert.Contains("Can not find Internet Explorer.", output);

                    // Pointing it at the repository's stubs folder gives the lookup something to
                    // find, so the error must not appear.
                    Environment.SetEnvironmentVariable("PROGRAMFILES", Path.Combine(TestRun.Root, "stubs"));
                    Assert.DoesNotContain("Can not find Internet Explorer.", TestRun.Capture(report.Save));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PROGRAMFILES", programFiles);
                }
            }
        }
    }
}
