/*
 * Reads an embedded text resource of the test assembly as a string, as bytes and as a stream, and
 * checks line reading through a separate SampleApp process.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace SoltaDor.Tests
{
    public class ResourceHelperTests
    {
        private const string Resource = "SoltaDor.Tests.resource.txt";

        [Fact]
        public void CallingAssemblyResource_AsStringBytesAndStream()
        {
            Assert.Equal("alpha\n  beta  \n", ResourceHelper.GetStringFromResource(Resource));
            Assert.Equal(Encoding.ASCII.GetBytes("alpha\n  beta  \n"), ResourceHelper.BinaryFromResource(Resource));
            using (Stream stream = ResourceHelper.StreamFromResource(Resource))
            {
                // The 15 bytes are "alpha", a newline, "  beta  " with its spaces, and a final
                // newline.
                Assert.Equal(15, stream.Length);
            }
        }

        [Fact]
        public void GetLinesFromResources_ReadsTheEntryAssembly_Trimmed()
        {
            // GetLinesFromResources reads the entry assembly, so SampleApp is started under mono
            // as its own process to make it the entry assembly. Its bracketed output shows each
            // line trimmed.
            var app = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SampleApp.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string output = app.StandardOutput.ReadToEnd();
            app.WaitForExit();

            Assert.Equal("[first line]\n[second line]\n", output);
        }
    }
}
