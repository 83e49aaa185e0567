/*
 * Runs the built program under Mono through Run, with a fresh HOME, and checks each command-line
 * mode's exit code and standard output.
 */
using System.IO;
using Xunit;
using static WelbeVio.Tests.Env;

namespace WelbeVio.Tests
{
    /// <summary>The command-line modes of Main, run as the built program.</summary>
    public class ProgramTests
    {
        [Fact]
        public void Job14_SelfTestPasses()
        {
            var r = Run("--selftest", Fresh());
            Assert.Equal(0, r.Item1);
            // No NG marker may appear in the output.
            Assert.DoesNotContain("NG ", r.Item2);
            Assert.Contains("OK selftest", r.Item2);
        }

        [Fact]
        public void Job15_SamplePicturesAreWritten()
        {
            string dir = Fresh();
            foreach (var mode in new[] { "--sample", "--sample-hist" })
            {
                string png = Path.Combine(dir, mode + ".png");
                Assert.Equal(0, Run(mode, dir, png).Item1);
                // Reading the file back and checking its format id confirms real PNG content, not
                // just the file name.
                using (var img = System.Drawing.Image.FromFile(png))
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, img.RawFormat.Guid);
            }
        }

        [Fact]
        public void Job16_MeasurePrintsFiguresAndExits()
        {
            var r = Run("--measure", Fresh());
            Assert.Equal(0, r.Item1);
            // The output must hold just two figures: whole milliseconds to ready, and megabytes of
            // memory.
            Assert.Matches(@"^ready_ms=\d+\s+mem_mb=[\d.]+\s*$", r.Item2);
        }
    }
}
