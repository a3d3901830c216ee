/*
 * Runs ManifestHelper over folders holding copies of SampleApp.exe and inspects the Files,
 * Manifests and map tables of the Manifest it returns. ReplaceToken rewrites the embedded manifest
 * in place. LookupCpp matches the app's runtime dependency against a WinSxS tree built by
 * OfflineImage. CopyFiles is then called on the same helper instance, after ProcessFilesMain, to
 * copy what that lookup found. Every test works in a fresh temp folder from UtilsTests.TempDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SoltaDor.Tests
{
    /// <summary>
    /// ManifestHelper on copies of SampleApp.exe, whose embedded manifest needs
    /// Microsoft.VC90.CRT 9.0.21022.8 with the VC runtime's publicKeyToken.
    /// </summary>
    public class ManifestHelperTests
    {
        /// <summary>
        /// Start of the WinSxS folder and manifest names for this runtime; OfflineImage appends the
        /// version and a fixed suffix.
        /// </summary>
        private const string Crt = "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_";

        private static string SampleApp
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleApp.exe"); }
        }

        /// <summary>
        /// Reads the whole binary as ASCII text and searches for the token attribute, so it finds
        /// the manifest embedded in the file.
        /// </summary>
        private static bool HasToken(string file)
        {
            return Encoding.ASCII.GetString(File.ReadAllBytes(file)).Contains("publicKeyToken=\"1fc8b3b9a1e18e3b\"");
        }

        [Fact]
        public void ReplaceToken_StripsTheTokenOnce()
        {
            string dir = UtilsTests.TempDir();
            string app = Path.Combine(dir, "app.exe");
            File.Copy(SampleApp, app);
            Assert.True(HasToken(app));

            // The first pass reports an update and removes the token, while the non-ASCII comment
            // in the manifest survives intact as UTF-8. A second pass finds nothing left and says
            // so.
            Manifest first = new ManifestHelper().ProcessFilesMain(ManifestHelper.Action.ReplaceToken, dir);
            Assert.Equal("Updated successfully", first.Files.Single().message);
            Assert.False(HasToken(app));
            Assert.Contains("<!-- Größe -->", Encoding.UTF8.GetString(File.ReadAllBytes(app)));

            Manifest second = new ManifestHelper().ProcessFilesMain(ManifestHelper.Action.ReplaceToken, dir);
            Assert.Equal("Nothing to update", second.Files.Single().message);
        }

        [Fact]
        public void ProcessFilesMain_RejectsAMissingFolder_AndFlagsFilesThatAreNoPE()
        {
            string dir = UtilsTests.TempDir();
            File.WriteAllText(Path.Combine(dir, "fake.dll"), "not a PE file");

            // A missing folder throws. A file that is not a loadable PE does not throw; it only
            // gets a message on its own Files row.
            Exception e = Assert.Throws<Exception>(() => new ManifestHelper().ProcessFilesMain(ManifestHelper.Action.LookupCpp, dir + "/missing"));
            Assert.Equal("Not a valid directory", e.Message);
            Manifest result = new ManifestHelper().ProcessFilesMain(ManifestHelper.Action.LookupCpp, dir);
            Assert.Equal("Could not load dll", result.Files.Single().message);
        }

        /// <summary>
        /// An offline image root\C with the app in C\app, and WinSxS holding the manifest and the
        /// assembly folder of each version given.
        /// </summary>
        private static string OfflineImage(params string[] versions)
        {
            string root = UtilsTests.TempDir();
            string sxs = Path.Combine(root, "C", "Windows", "WinSxS");
            Directory.CreateDirectory(Path.Combine(sxs, "Manifests"));
            Directory.CreateDirectory(Path.Combine(root, "C", "app"));
            foreach (string version in versions)
            {
                // Marker contents such as the version text let the copy test tell which version's
                // files were taken.
                File.WriteAllText(Path.Combine(sxs, "Manifests", Crt + version + "_x-ww_d08d0375.manifest"), "manifest " + version);
                Directory.CreateDirectory(Path.Combine(sxs, Crt + version + "_x-ww_d08d0375"));
                File.WriteAllText(Path.Combine(sxs, Crt + version + "_x-ww_d08d0375", "msvcr90.dll"), "dll " + version);
            }
            File.Copy(SampleApp, Path.Combine(root, "C", "app", "app.exe"));
            return root;
        }

        [Fact]
        public void LookupCpp_FindsTheAssembly_AndCopyFilesPlacesIt()
        {
            string root = OfflineImage("9.0.21022.8");
            var helper = new ManifestHelper();

            // The dependency yields one file row with a manifest and no conflict, and one manifest
            // row numbered 1. The map row points at that same row object.
            Manifest result = helper.ProcessFilesMain(ManifestHelper.Action.LookupCpp, root + @"\C\app");

            Manifest.FilesRow file = result.Files.Single();
            Assert.True(file.HasManifest);
            Assert.False(file.ManifestConflict);
            Manifest.ManifestsRow manifest = result.Manifests.Single();
            Assert.Equal(new[] { "1", "Microsoft.VC90.CRT", "9.0.21022.8" }, new[] { manifest.id, manifest.name, manifest.version });
            Assert.Same(manifest, result.map.Single().ManifestsRow);

            string dest = UtilsTests.TempDir();
            // The manifest is written as the assembly name plus .manifest, next to the dll. The
            // returned text has one line per copied file, and a second call into the same folder
            // returns an empty string.
            string copied = helper.CopyFiles(dest);
            Assert.Equal("manifest 9.0.21022.8", File.ReadAllText(Path.Combine(dest, "Microsoft.VC90.CRT.manifest")));
            Assert.Equal("dll 9.0.21022.8", File.ReadAllText(Path.Combine(dest, "msvcr90.dll")));
            Assert.Equal(2, copied.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Equal("", helper.CopyFiles(dest));
        }

        [Fact]
        public void LookupCpp_FlagsFilesOfTwoVersionsOfOneName()
        {
            string root = OfflineImage("9.0.21022.8", "9.0.30729.1");
            string other = Path.Combine(root, "C", "app", "other.exe");
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, "C", "app", "app.exe"));
            // Code page 28591 maps every byte to one character and back, so the binary survives
            // the string replace. Both version strings are 11 characters long, so no offset in the
            // file shifts.
            string text = Encoding.GetEncoding(28591).GetString(bytes).Replace("9.0.21022.8", "9.0.30729.1");
            File.WriteAllBytes(other, Encoding.GetEncoding(28591).GetBytes(text));

            Manifest result = new ManifestHelper().ProcessFilesMain(ManifestHelper.Action.LookupCpp, root + @"\C\app");

            // Two files that need different versions of one assembly give two manifest rows and
            // mark every file as conflicting.
            Assert.Equal(2, result.Manifests.Count);
            Assert.All(result.Files, f => Assert.True(f.ManifestConflict));
        }
    }
}
