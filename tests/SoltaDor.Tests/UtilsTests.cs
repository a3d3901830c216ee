/*
 * Checks the Utils helpers: cutting strings around markers, hashing and encoding, converting XML
 * to JSON or to a DataRow, and starting or killing processes. The process tests rely on /bin/sh,
 * seq, chmod and /bin/sleep. TempDir supplies fresh folders here and to the other test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace SoltaDor.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void StringHelpers_CutAroundMarkers()
        {
            // A missing start marker gives an empty string, and a missing end marker keeps
            // everything after the start. StringDelete returns an empty string when the markers
            // are absent.
            Assert.Equal("1;b=2", Utils.StringAfter("a=1;b=2", "="));
            Assert.Equal("", Utils.StringAfter("a=1", "#"));
            Assert.Equal("1", Utils.StringBetween("a=1;b=2", "=", ";"));
            Assert.Equal("1;b=2", Utils.StringBetween("a=1;b=2", "=", "#"));
            Assert.Equal("xz", Utils.StringDelete("x[y]z", "[", "]"));
            Assert.Equal("", Utils.StringDelete("xyz", "[", "]"));
        }

        [Fact]
        public void HashesAndUrlTokens()
        {
            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", Utils.Sha1("abc"));
            // The two expected strings differ only in + becoming - and the closing = becoming 1.
            // Decode reverses Encode for non-ASCII text.
            Assert.Equal("qZk-NkcGgWq6PiVxeFDCbJzQ2J01", Utils.GetHashString(Encoding.ASCII.GetBytes("abc")));
            Assert.Equal("aGVsbG81", Utils.Encode("hello"));
            Assert.Equal("grüße?", Utils.Decode(Utils.Encode("grüße?")));
        }

        [Fact]
        public void XmlToJSON_AndDataRowFromXml()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<a x=\"1\"><b>2</b><b>3</b><c/><d y=\"'\">t</d></a>");

            Assert.Equal("{ \"a\": { \"b\": [ \"2\", \"3\" ],  \"c\": [ null ],  \"d\": [ {\"value\": \"t\", \"y\": \"\\u0027\" } ], \"x\": \"1\" }}",
                Utils.XmlToJSON(doc.DocumentElement));

            var row = Utils.DataRowFromXml("<rows><row><id>7</id><name>n</name></row><row><id>8</id></row></rows>");
            // Only the first row element is read.
            Assert.Equal("7", row["id"]);
            Assert.Equal("n", row["name"]);
        }

        [Fact]
        public void ShellRun_WaitsForTheProgram_AndPassesQ()
        {
            string dir = TempDir();
            string script = Path.Combine(dir, "record.sh");
            // The script writes its arguments to a file. Reading it right after ShellRun shows the
            // call waited, and that it passed /Q as the only argument.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"" + dir + "/args\"\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            Utils.ShellRun(script);

            Assert.Equal("/Q\n", File.ReadAllText(Path.Combine(dir, "args")));
        }

        [Fact]
        public void ExecuteCommand_RunsThroughCmd_SyncAndAsync()
        {
            string dir = TempDir();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The test output folder goes first on PATH and is restored in finally, so other tests
            // are not affected.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + ":" + path);
            try
            {
                // seq prints a long output before the file is written, so finding the file at once
                // shows the sync call waited through it. The async result is polled instead.
                Utils.ExecuteCommandSync("seq 100000 && echo sync > " + dir + "/sync");
                Assert.Equal("sync\n", File.ReadAllText(Path.Combine(dir, "sync")));
                Utils.ExecuteCommandAsync("echo async > " + dir + "/async");
                Assert.Equal("async\n", WaitForFile(Path.Combine(dir, "async")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ProcessExistAndKillProcess_OnAProcessOfItsOwnName()
        {
            // The sleep copy is named after this test process's id, so no unrelated process
            // matches. KillProcess returns how many processes it killed: 1, then 0.
            string name = "sdsleep" + Process.GetCurrentProcess().Id;
            string program = Path.Combine(TempDir(), name);
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            Process sleeper = Process.Start(program, "60");

            Assert.True(Utils.ProcessExist(name));
            Assert.Equal(1, Utils.KillProcess(name));
            Assert.True(sleeper.WaitForExit(5000));
            Assert.False(Utils.ProcessExist(name));
            Assert.Equal(0, Utils.KillProcess(name));
        }

        internal static string TempDir()
        {
            // Format N gives 32 hex digits without hyphens, unique per call.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string WaitForFile(string file)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, until the file exists and is
            // non-empty. A file still missing after that makes ReadAllText throw.
            for (int i = 0; i < 100 && !(File.Exists(file) && new FileInfo(file).Length > 0); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(file);
        }
    }
}
