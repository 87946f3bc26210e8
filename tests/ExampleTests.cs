/*
 * Runs DiskTool.exe under mono as a child process on the recover image and checks its exit code
 * and the lines it prints for the NTFS partition at sector 2048. It then compares the file it
 * recovered with the source file. Output goes to a temp folder named with a fresh GUID, which the
 * finally block removes even when an assert fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// The README's example command (DiskTool, copied next to the tests) on recover.img.
        /// </summary>
        [Fact]
        public void DiskToolListsChecksAndRecoversAnImage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "disktool-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiskTool.exe")
                + "\" \"" + TestImages.Path("recover") + "\" \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            try
            {
                using (Process p = Process.Start(info))
                {
                    // Standard output is read to its end before WaitForExit, so the child cannot
                    // block on a full pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(0, p.ExitCode);
                    Assert.Contains("NTFS at sector 2048", output);
                    Assert.Contains("Checking NTFS partition at sector 2048", output);
                    Assert.Contains("\n  small.txt\n", output);
                }
                Assert.Equal(File.ReadAllBytes(Path.Combine(TestImages.Dir, "recover", "frag.bin")),
                    File.ReadAllBytes(Path.Combine(folder, "2048", "frag.bin")));
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
