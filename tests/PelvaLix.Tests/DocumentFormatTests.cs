/*
 * Saves the sample report through the licensed path as DOCX, DOTM, HTML, MHTML and RTF. Each
 * output is checked for the sample's values and for structure of its own: header, body and PAGE
 * field in the Word package, the package type of a macro template, a background colour in HTML, a
 * MIME wrapper around the HTML, and a page field in RTF.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace PelvaLix.Tests
{
    /// <summary>
    /// The sample saved in the other document formats, behind the licence.
    /// </summary>
    public class DocumentFormatTests
    {
        /// <summary>
        /// Saves report.txt under the given name in the run's folder and returns that path, so each
        /// test can open the file that was written.
        /// </summary>
        private static string Save(TestRun run, string name)
        {
            TestRun.Capture(TestRun.Licensed(run.Input("report.txt"), run.PathOf(name)).Save);
            return run.PathOf(name);
        }

        [Fact]
        public void DocxHoldsTheReportAndThePageField()
        {
            using (var run = new TestRun())
            {
                // Opened read-only (false), since the test only inspects the package.
                using (var docx = WordprocessingDocument.Open(Save(run, "out.docx"), false))
                {
                    var main = docx.MainDocumentPart;
                    Assert.Contains(main.HeaderParts, header => header.Header.InnerText.Contains("Jane Smith"));
                    Assert.Contains("Insulation", main.Document.Body.InnerText);
                    Assert.Contains("PASS", main.Document.Body.InnerText);
                    // Trim is needed because the instruction can be stored with spaces around
                    // PAGE.
                    Assert.Contains(main.FooterParts, footer => footer.Footer.Descendants<SimpleField>().Any(field => field.Instruction.Value.Trim() == "PAGE"));
                }
                // A second save in the same run checks that the .dotm extension alone gives a
                // macro-enabled template package.
                using (var dotm = WordprocessingDocument.Open(Save(run, "out.dotm"), false))
                {
                    Assert.Equal(WordprocessingDocumentType.MacroEnabledTemplate, dotm.DocumentType);
                }
            }
        }

        [Fact]
        public void HtmlHoldsTheValuesAndAResultBlocksColour()
        {
            using (var run = new TestRun())
            {
                var html = File.ReadAllText(Save(run, "out.html"));

                Assert.Contains("Jane Smith", html);
                // This background colour comes from the sample's result block.
                Assert.Contains("background-color:#C0FFC0", html);
            }
        }

        [Fact]
        public void MhtmlHoldsTheHtmlInItsMimePart()
        {
            using (var run = new TestRun())
            {
                var mhtml = File.ReadAllText(Save(run, "out.mhtml"));

                Assert.Contains("Content-Type: multipart/related", mhtml);
                // If no text/html part exists, IndexOf gives -1 and Substring throws, so the test
                // fails there too.
                var part = mhtml.Substring(mhtml.IndexOf("Content-Type: text/html"));
                Assert.Contains("<!DOCTYPE html>", part);
                Assert.Contains("Jane Smith", part);
            }
        }

        [Fact]
        public void RtfHoldsTheValuesAndAPageField()
        {
            using (var run = new TestRun())
            {
                var rtf = File.ReadAllText(Save(run, "out.rtf"));

                Assert.StartsWith("{\\rtf1", rtf);
                Assert.Contains("Jane Smith", rtf);
                // The page number must be written as an RTF field with a PAGE instruction, not as
                // fixed text.
                Assert.Contains("{\\field{\\*\\fldinst PAGE}", rtf);
            }
        }
    }
}
