/*
 * Reads embedded manifest resources as text, bytes, a stream or trimmed lines. The first three
 * look in the assembly that called them, while GetLinesFromResources looks in the entry assembly
 * and wraps any failure in an exception whose message is that assembly's full name.
 */
using System.IO;
using System.Reflection;

namespace SoltaDor
{
    public static class ResourceHelper
    {
        public static string GetStringFromResource(string resourceName)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();

            // GetManifestResourceStream returns null for an unknown name, so the reader
            // constructor then throws.
            using (Stream fileStream = callingAssembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(fileStream))
                return reader.ReadToEnd();
        }

        public static byte[] BinaryFromResource(string resourceName)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();

            using (Stream fileStream = callingAssembly.GetManifestResourceStream(resourceName))
            using (BinaryReader reader = new BinaryReader(fileStream))
                return reader.ReadBytes(100000000);
        }

        public static Stream StreamFromResource(string resourceName)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // The caller owns the returned stream and must dispose it.
            return callingAssembly.GetManifestResourceStream(resourceName);
        }

        public static System.Collections.Generic.List<string> GetLinesFromResources(string resourceName)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            try
            {
                using (Stream fileStream = entryAssembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        // Each line is trimmed of leading and trailing whitespace before it is
                        // stored.
                        result.Add(line.Trim());
                        line = reader.ReadLine();
                    }

                    return result;
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(entryAssembly.FullName, ex);
            }
        }
    }
}
