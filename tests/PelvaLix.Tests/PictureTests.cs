/*
 * Saves reports as one picture per page (PNG, GIF) and as XPS, then checks each file by its format
 * signature or by ImageSharp's detected format. Each page is written to its own file, numbered
 * with a three-digit suffix, and an extension with no encoder is refused with an exception.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace PelvaLix.Tests
{
    /// <summary>
    /// The report saved as one picture a page, and as XPS, behind the licence.
    /// </summary>
    public class PictureTests
    {
        [Fact]
        public void TwoPagesAsPngGiveTwoPictures()
        {
            using (var run = new TestRun())
            {
                var report = TestRun.Licensed(run.LongInput(), run.PathOf("out.png"));

                TestRun.Capture(report.Save);

                // LongInput fills two pages, so out.png becomes out_001.png and out_002.png.
                foreach (var page in new[] { "out_001.png", "out_002.png" })
                {
                    var picture = SixLabors.ImageSharp.Image.Identify(run.PathOf(page), out var format);
                    Assert.Equal("PNG", format.Name);
                    // A portrait page, taller than wide by about 1.41; A4's 297 by 210 mm gives
                    // 1.414.
                    Assert.InRange(picture.Height / (double)picture.Width, 1.4, 1.42);
                }
                // Two pages must give exactly two pictures.
                Assert.False(File.Exists(run.PathOf("out_003.png")));
            }
        }

        [Fact]
        public void GifPicturesAreGifs()
        {
            using (var run = new TestRun())
            {
                TestRun.Capture(TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.gif")).Save);

                // GIF files start with the ASCII signature GIF8.
                Assert.StartsWith("GIF8", Encoding.ASCII.GetString(File.ReadAllBytes(run.PathOf("out_001.gif")), 0, 4));
            }
        }

        [Fact]
        public void XpsIsAFixedDocumentPackage()
        {
            using (var run = new TestRun())
            {
                TestRun.Capture(TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.xps")).Save);

                var package = Encoding.ASCII.GetString(File.ReadAllBytes(run.PathOf("out.xps")));
                // XPS is a ZIP package, whose files start with PK.
                Assert.StartsWith("PK", package);
                // The part name shows in the ZIP's uncompressed directory entries, so a plain byte
                // search finds it.
                Assert.Contains("FixedDocumentSequence.fdseq", package);
            }
        }

        [Fact]
        public void WmpHasNoEncoder()
        {
            using (var run = new TestRun())
            {
                var report = TestRun.Licensed(run.Input("report.txt"), run.PathOf("out.wmp"));

                // The exception has to name the extension that has no encoder.
                var error = Assert.Throws<NotSupportedException>(() => TestRun.Capture(report.Save));

                Assert.Contains(".wmp", error.Message);
            }
        }
    }
}
