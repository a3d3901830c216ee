/*
 * Finds every binary under a directory, loads each one as data, and passes its manifest resources
 * (type 24) through a native enumeration callback whose work depends on the chosen Action.
 * ReplaceToken removes one publicKeyToken attribute from each manifest and writes the result back
 * into the file. LookupCpp records each assembly identity it reads into the Manifest data set,
 * finds that assembly's manifest file and folder in a WinSxS store, and flags files that use a
 * name found in more than one version. The callback takes m_action, file_in_process,
 * update_in_process and SxSdir from fields, so ProcessFilesMain must set them before any resource
 * is read, and CopyFiles works from the Manifests rows it leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SoltaDor
{
    public class ManifestHelper
    {
        Manifest dsManifest = new Manifest();

        /// <summary>
        /// Returns the shared data set, not a copy. Only map and Files are cleared here, so
        /// Manifests rows from earlier calls stay and are reused when a name and version match
        /// again.
        /// </summary>
        public Manifest ProcessFilesMain(Action action, string inputDir)
        {
            // in case it has been called more than once
            dsManifest.map.Clear();
            dsManifest.Files.Clear();

            if (!Directory.Exists(inputDir))
            {
                throw new Exception("Not a valid directory");
            }
            m_action = action;
            AddFile(inputDir, "*.dll");
            AddFile(inputDir, "*.exe");
            AddFile(inputDir, "*.ocx");
            AddFile(inputDir, "*.drx");
            AddFile(inputDir, "*.trx");
            
            // Returns before SxSdir is set, so with no matching files nothing else runs.
            if(dsManifest.Files.Count == 0)
            {
                return dsManifest;
            }

            // A path holding "\C\" is read as a mounted system image. For "D:\img\C\App" the
            // prefix through "\C\" gives the store "D:\img\C\Windows\WinSxS\". Any other path uses
            // the local store.
            if (inputDir.Contains(@"\C\")) 
            {
                SxSdir = inputDir.Substring(0, inputDir.IndexOf(@"\C\") + 3) + @"Windows\WinSxS\";
            }
            else
            {
                SxSdir = @"C:\Windows\winsxs\";
            }

            foreach (Manifest.FilesRow fr in dsManifest.Files)
            {
                this.processFile(fr);
                fr.IsCOM = false;
            }

            if (action == Action.LookupCpp)
            {
                CheckForManifestConflicts();                
            }
            return dsManifest;
        }

        private void CheckForManifestConflicts()
        {
            // Rows are unique by name and version, so a name that appears more than once means the
            // files use more than one version of that assembly.
            var conflictingNames =
                from ManifestsRow in dsManifest.Manifests
                group ManifestsRow by ManifestsRow.name into grouped
                where grouped.Count() > 1
                select grouped.Key;

            foreach (var name in conflictingNames)
            {
                var matching_maps =
                    from map in dsManifest.map 
                    where map.ManifestsRow.name == name
                    select map.FilesRow;

                foreach (var fr in matching_maps)
                {
                    fr.ManifestConflict = true;
                }
            }
        }

        private void AddFile(string inputDir, string pattern)
        {
            // Searches all subfolders. With a three-letter extension, the .NET pattern match also
            // accepts longer extensions that begin with those letters.
            foreach (string file in Directory.GetFiles(inputDir, pattern, SearchOption.AllDirectories))
            {
                dsManifest.Files.AddFilesRow(file, string.Empty, false, false, false);
            }
        }

        /// <summary>
        /// Resource type and name arrive as integer IDs. Returning true tells the native
        /// enumeration to go on to the next name.
        /// </summary>
        bool EnumResNameCallBack(
            IntPtr hModule,
            int lpszType,
            int lpszName,
            IntPtr lParam)
        {
            if (lpszType == 24)  // looking for manifest files
            {
                IntPtr m = NativeMethods.FindResource(hModule, lpszName, lpszType);
                if (m != IntPtr.Zero)
                {
                    switch (m_action)
                    {
                        case Action.ReplaceToken:
                            this.ReplaceToken(hModule, m, lpszName);
                            break;
                        case Action.LookupCpp:
                            this.LookupCpp(hModule, m, lpszName);
                            break;
                        default:
                            break;
                    }
                }
            }
            return true;
        }

        unsafe private void ReplaceToken(IntPtr hModule, IntPtr ipResInfo, int lpszName)
        {
            // Copies the resource into managed memory and decodes it as UTF-8 before editing it as
            // text.
            uint res_size = NativeMethods.SizeofResource(hModule, ipResInfo);
            IntPtr hResData = NativeMethods.LoadResource(hModule, ipResInfo);
            if (hResData != IntPtr.Zero)
            {
                IntPtr resData = NativeMethods.LockResource(hResData);
                byte[] arr = new byte[res_size];
                Marshal.Copy(resData, arr, 0, (int)res_size);
                string s1 = Encoding.UTF8.GetString(arr);
                // Both quoting styles are removed. If the text is unchanged, the method returns
                // before an update handle is opened, so the file is left as it was.
                string s2 = s1.Replace("publicKeyToken=\"1fc8b3b9a1e18e3b\"", "");
                s2 = s2.Replace("publicKeyToken='1fc8b3b9a1e18e3b'", "");
                if (s1 == s2)
                {
                    file_in_process.message = "Nothing to update";
                    return;
                }

                // One update collects every manifest of the file. processFile writes it with
                // EndUpdateResource after the enumeration, once the module is released, since
                // writing needs the file unlocked.
                byte[] newResourceInBytes = Encoding.UTF8.GetBytes(s2);
                if (update_in_process == IntPtr.Zero)
                {
                    update_in_process = NativeMethods.BeginUpdateResource(file_in_process.input_file, false);
                }
                // The rewritten manifest replaces the original in the language the original has.
                ushort language = 1033;
                NativeMethods.EnumResourceLanguages(hModule, (IntPtr)24, (IntPtr)lpszName,
                    (h, type, name, lang, param) => { language = lang; return false; }, IntPtr.Zero);
                // Pins the new bytes so that their address stays valid while UpdateResource reads
                // them.
                fixed (byte* p = &newResourceInBytes[0])
                {
                    if (NativeMethods.UpdateResource(
                        update_in_process, (IntPtr)24, (IntPtr)lpszName, language, (IntPtr)p, (uint)newResourceInBytes.Length))
                    {
                        file_in_process.message = "Updated successfully";
                    }
                    else
                    {
                        file_in_process.message = "Update failed";
                    }
                }
            }
        }

        private void LookupCpp(IntPtr hModule, IntPtr ipResInfo, int lpszName)
        {
            uint res_size = NativeMethods.SizeofResource(hModule, ipResInfo);
            IntPtr hResData = NativeMethods.LoadResource(hModule, ipResInfo);
            if (hResData != IntPtr.Zero)
            {
                IntPtr resData = NativeMethods.LockResource(hResData);
                byte[] arr = new byte[res_size];
                Marshal.Copy(resData, arr, 0, (int)res_size);
                // Only the text is read here, and the module is not changed.
                string s1 = Encoding.UTF8.GetString(arr);

                this.FindSideBySide(s1, "Microsoft.VC");
            }
        }

        private void FindSideBySide(string manifest, string strSearch)
        {
            try
            {
                // Each pass handles the next assemblyIdentity in the remaining text, and the loop
                // goes on while the search string still appears after the first character.
                while (manifest.IndexOf(strSearch) > 0)
                {
                    // The text is cut so that GetAttribute reads name and version from this
                    // identity and not from an earlier one.
                    manifest = manifest.Substring(manifest.IndexOf("<assemblyIdentity"));
                    string name = GetAttribute(manifest, "name");
                    string ver = GetAttribute(manifest, "version");

                    file_in_process.message = Utils.StringBetween(manifest, "name=", "processor");
                    // The consumed identity is dropped. If "assemblyIdentity>" is absent,
                    // Substring throws and the catch ends the scan for this manifest, keeping the
                    // rows added so far.
                    manifest = manifest.Substring(manifest.IndexOf("assemblyIdentity>"));

                    // New rows are numbered by count, so with two rows already present the next
                    // one gets "3".
                    string num = (dsManifest.Manifests.Count + 1).ToString();

                    Manifest.ManifestsRow drManifest;
                    // A name and version seen before reuse their row. Otherwise the manifest file
                    // and folder are looked up, and a failed lookup throws before any row is
                    // added.
                    if (dsManifest.Manifests.Where(x => x.name == name && x.version == ver).Count() > 0)
                    {
                        drManifest = dsManifest.Manifests.Where(x => x.name == name && x.version == ver).Single();
                    }
                    else
                    {
                        drManifest = dsManifest.Manifests.AddManifestsRow(num, name, ver, FindManifest(name, ver), FindDir(name, ver));
                    }

                    // Links the current file to the manifest row, which is what
                    // CheckForManifestConflicts later searches.
                    dsManifest.map.AddmapRow(file_in_process, drManifest);
                    file_in_process.HasManifest = true;
                }
            }
            catch (System.Exception)
            {
                // cant process so just skip
            }
        }

        /// <summary>
        /// Double quotes are tried first and then single quotes. The value comes from the first
        /// match in the text, which is why callers cut the text before calling.
        /// </summary>
        private string GetAttribute(string manifest, string attrib)
        {
            if (manifest.Contains(attrib + "=\""))
            {
                return Utils.StringBetween(manifest, attrib + @"=""", "\"");
            }
            else if (manifest.Contains(attrib + "='"))
            {
                return Utils.StringBetween(manifest, attrib + "='", "'");
            }
            throw new System.Exception("manifest string has no " + attrib + " attribute");
        }

        private string FindManifest(string name, string ver)
        {
            // For name "A.B" and version "1.0" the pattern is "x86_a.b*1.0*.manifest". Only a
            // single match counts, and zero or several matches fall through.
            string[] files = Directory.GetFiles(SxSdir + @"Manifests", "x86_"  + name.ToLower()  +  "*" + ver + "*.manifest");
            if (files.Count() == 1)
            {
                return files.Single();
            }
            else
            {
                // When the store belongs to a mounted image, the local store is tried as a second
                // choice before giving up.
                if (SxSdir.Contains(@"\C\"))
                {
                    files = Directory.GetFiles(@"C:\Windows\winsxs\Manifests", "x86_" + name.ToLower() + "*" + ver + "*.manifest");
                    if (files.Count() == 1)
                    {
                        return files.Single();
                    }
                }
            }
            // The exception is caught in FindSideBySide, so that identity is skipped.
            throw new System.Exception("Unable to find Manifest: " + name + ", " + ver);
        }


        private string FindDir(string name, string ver)
        {
            // Uses the same exactly-one rule and the same fallback as FindManifest, but for
            // folders and not manifest files.
            string[] files = Directory.GetDirectories(SxSdir, "x86_" + name.ToLower() + "*" + ver + "*");
            if (files.Count() == 1)
            {
                return files.Single();
            }
            else
            {
                if (SxSdir.Contains(@"\C\"))
                {
                    files = Directory.GetDirectories(@"C:\Windows\winsxs\", "x86_" + name.ToLower() + "*" + ver + "*");
                    if (files.Count() == 1)
                    {
                        return files.Single();
                    }
                }
            }
            throw new System.Exception("Unable to find Manifest dir: " + name + ", " + ver);
        }

        private void processFile(Manifest.FilesRow fr)
        {
            // Flag 0x02 loads the file as a data file, so its resources can be read without
            // running its code.
            IntPtr hModule = NativeMethods.LoadLibraryEx(fr.input_file, IntPtr.Zero, 0x02);
            if (hModule != IntPtr.Zero)
            {
                // Set before enumeration because the callback has no other way to know which row
                // it is filling.
                file_in_process = fr;
                // The delegate is held in a local variable so that it stays alive while native
                // code calls it.
                NativeMethods.EnumResNamesProc cbk = this.EnumResNameCallBack;
                NativeMethods.EnumResourceNames(hModule, 24, cbk, IntPtr.Zero);
                // The module is released once the enumeration is done, and only then is the
                // update that ReplaceToken prepared written.
                NativeMethods.FreeLibrary(hModule);
                if (update_in_process != IntPtr.Zero)
                {
                    // false commits the changes gathered during enumeration. The handle is reset
                    // so the next file starts a new update.
                    NativeMethods.EndUpdateResource(update_in_process, false);
                    update_in_process = IntPtr.Zero;
                }
            }
            else
            {
                fr.message = "Could not load dll";
            }
            file_in_process = null;
        }


        /// <summary>
        /// For each manifest row, the manifest is copied as "name.manifest" unless that file
        /// already exists, and its assembly folder is queued for destDir. The strings returned by
        /// each copy are joined into the result.
        /// </summary>
        public string CopyFiles(string destDir)
        {
            string file = string.Empty;
            List<CopyInfo> files = new List<CopyInfo>();
            foreach (Manifest.ManifestsRow fr in dsManifest.Manifests)
            {
                string strFileName = Path.Combine(destDir, fr.name + ".manifest");
                if (!File.Exists(strFileName))
                {
                    files.Add(new CopyInfo(fr.manifest_file, strFileName));
                }
                files.Add(new CopyInfo(fr.dll_dir, destDir));
            }

            foreach (CopyInfo ci in files)
            {
                file += ci.CopyWhat(false);
            }
            return file;
        }
        /// <summary>
        /// Read by the callback to choose the work for each manifest. It is overwritten on every
        /// ProcessFilesMain call.
        /// </summary>
        private Action m_action = Action.ReplaceToken;
        private Manifest.FilesRow file_in_process;
        /// <summary>
        /// Opened on the first changed manifest of a file and closed in processFile, so it is zero
        /// between files.
        /// </summary>
        private IntPtr update_in_process;
        private string SxSdir;

        public enum Action
        {
            ReplaceToken,
            LookupCpp
        };
    } // end class
} // end namespace
