using System.IO;
using System.Text;

namespace SoltaDor
{
    /// <summary>
    /// One copy job of ManifestHelper.CopyFiles: a file to a destination path, or every file of a
    /// source folder into a destination folder.
    /// </summary>
    public class CopyInfo
    {
        private readonly string source;
        private readonly string destination;

        public CopyInfo(string source, string destination)
        {
            this.source = source;
            this.destination = destination;
        }

        /// <summary>
        /// Copies the file or the folder's files, overwriting existing ones only when overwrite is
        /// true, and returns a line "source -> target" for each file copied.
        /// </summary>
        public string CopyWhat(bool overwrite)
        {
            var copied = new StringBuilder();
            if (Directory.Exists(source))
            {
                Directory.CreateDirectory(destination);
                foreach (string file in Directory.GetFiles(source))
                {
                    CopyOne(file, Path.Combine(destination, Path.GetFileName(file)), overwrite, copied);
                }
            }
            else
            {
                CopyOne(source, destination, overwrite, copied);
            }
            return copied.ToString();
        }

        private static void CopyOne(string file, string target, bool overwrite, StringBuilder copied)
        {
            if (File.Exists(target) && !overwrite)
            {
                return;
            }
            File.Copy(file, target, overwrite);
            copied.AppendLine(file + " -> " + target);
        }
    }
}
