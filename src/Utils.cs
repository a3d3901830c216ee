using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;


namespace SoltaDor
{
    public static class Utils
    {
        #region Shell methods

        public static void ShellRun(string filename)
        {
            var _proc = new Process();
            _proc.EnableRaisingEvents = false;
            _proc.StartInfo.FileName = filename;
            // Every program started this way gets the argument /Q.
            _proc.StartInfo.Arguments = "/Q";
            _proc.Start();
            // This blocks the caller until the started program exits.
            _proc.WaitForExit();
            _proc.Dispose();
        }

        #endregion Shell Methods

        /// <summary>
        /// Check if the given process is currently running
        /// </summary>
        /// <param name="name">Process name</param>
        /// <returns>True, if the process is running</returns>
        public static bool ProcessExist(string name)
        {
            // Process names are given without the .exe extension.
            var processes = Process.GetProcessesByName(name);
            return processes.Length > 0;
        }

        /// <summary>
        /// Kill a given process
        /// </summary>
        /// <param name="name">Process name</param>
        /// <returns>Number of killed processes</returns>
        public static int KillProcess(string name)
        {
            var found = Process.GetProcessesByName(name);
            var counter = 0;
            foreach (Process pr in found)
            {
                try
                {
                    // WM_CLOSE
                    NativeMethods.SendMessage(pr.MainWindowHandle, 16u, IntPtr.Zero, IntPtr.Zero);
                    // Each process gets one second after the close message before it is killed.
                    // Processes are handled one after another, so n matches take at least n
                    // seconds.
                    System.Threading.Thread.Sleep(1000);
                    // Any failing step skips that process without counting it. Only processes for
                    // which every step succeeds count toward the return value.
                    pr.Kill();
                    pr.Close();
                    pr.Dispose();
                    counter++;
                }
                catch (Exception) { pr.Dispose(); }
            }
            return counter;

        }

        /// <summary>
        /// Executes the command line comand silently, without a shell window
        /// </summary>
        /// <param name="command">Command line command</param>
        public static void ExecuteCommandSync(object command)
        {
            // The parameter is object so this method matches ParameterizedThreadStart in
            // ExecuteCommandAsync. cmd /c runs the command and then exits.
            var procStartInfo = new ProcessStartInfo("cmd", "/c " + command)
                                    {
                                        RedirectStandardOutput = true,
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    };
            var proc = new Process { StartInfo = procStartInfo };
            proc.Start();
            // The redirected output is read to its end, so the command never blocks on a full
            // pipe, and this returns once the command has finished.
            proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            proc.Close();
            proc = null;
            GC.Collect();
        }

        /// <summary>
        /// Execute the command Asynchronously.
        /// </summary>
        /// <param name="command">Command line command</param>
        public static void ExecuteCommandAsync(string command)
        {
            //Asynchronously start the Thread to process the Execute command request.
            var objThread = new Thread((ExecuteCommandSync)) ;
            //Make the thread as background thread.
            objThread.IsBackground = true;
            //Set the Priority of the thread.
            objThread.Priority = ThreadPriority.AboveNormal;
            //Start the thread.
            objThread.Start(command);
        }

        public static void MoveToEnvFolder(string folderName)
        {
            string execPath = Assembly.GetExecutingAssembly().CodeBase;
            // CodeBase is a file URI. Uri.LocalPath turns it back into a local path.
            var myPath = new Uri(Path.GetDirectoryName(execPath)).LocalPath;
            myPath = myPath.Replace("\\", "\\\\");
            myPath = Path.Combine(myPath, folderName);

            if (Directory.Exists(myPath))
            {
                string destinationPath = ExpandDirectory(folderName);
                string[] files = Directory.GetFiles(myPath, "*.*", SearchOption.AllDirectories);
                foreach (string oldPath in files)
                {
                    // The folder next to the assembly is mirrored under the expanded target,
                    // keeping its subfolders.
                    string newPath = oldPath.Replace(myPath, destinationPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                    // File.Move throws if newPath already exists. That stops the loop, and files
                    // moved before it stay moved.
                    File.Move(oldPath, newPath);
                }
            }
        }

        private static string ExpandDirectory(string folderName)
        {
            // "systemdirectory" is handled separately, matched case-insensitively. Every other
            // name is read as an environment variable, so "appdata" becomes %APPDATA%.
            if (folderName.ToLower().Equals("systemdirectory"))
            {
                return Environment.SystemDirectory;
            }
            // An unknown variable is left unexpanded, so "foo" returns the literal "%FOO%".
            var path = Environment.ExpandEnvironmentVariables("%" + folderName.ToUpper() + "%");
            if (path.ToLower().Contains("systemprofile"))
            {
                string execPath = Assembly.GetExecutingAssembly().CodeBase;
                var myPath = new Uri(Path.GetDirectoryName(execPath)).LocalPath;
                myPath = myPath.Replace("\\", "\\\\");
                // Without a Local folder in the path, the system profile's own folder is kept.
                int local = myPath.IndexOf("\\Local\\");
                if (local >= 0)
                {
                    path = myPath.Substring(0, local) + "\\Roaming";
                }
            }
            return path;
        }

        public static string StringAfter(string src, string match)
        {
            // Only the first occurrence counts. StringAfter("a=1;b=2", "=") gives "1;b=2". An
            // empty match returns src whole, and no match returns "".
            int pos1 = src.IndexOf(match);
            if (pos1 == -1) { return string.Empty; }
            return src.Substring(pos1 + match.Length);
        }

        public static string StringBetween(string src, string match1, string match2)
        {
            string temp = StringAfter(src, match1);
            int pos2 = temp.IndexOf(match2);
            // A missing end marker returns everything after match1. StringBetween("a=1;b=2", "=",
            // ";") gives "1".
            if (pos2 == -1) { return temp; }
            return temp.Substring(0, pos2);
        }

        public static string StringDelete(string src, string beginAt, string EndAfter)
        {
            string returnValue = string.Empty;
            // StringDelete("x[y]z", "[", "]") gives "xz". A missing beginAt drops the prefix and a
            // missing EndAfter drops the suffix, so with neither found the result is "".
            int pos1 = src.IndexOf(beginAt);
            if (pos1 != -1)
            {
                returnValue = src.Substring(0, pos1);
            }
            return returnValue + StringAfter(src, EndAfter);
        }

        public static string Sha1(string strChange)
        {
            byte[] bufferIN = Encoding.UTF8.GetBytes(strChange);
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] result = sha1.ComputeHash(bufferIN);
            // A SHA-1 hash is 20 bytes, which is always 28 Base64 characters ending in "=".
            // ValidatePwdhash checks that length.
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Generate the SHA1 ByteArray and URL-token-encode it.
        /// </summary>
        /// <param name="byte_buff"></param>
        public static string GetHashString(byte[] byte_buff)
        {
            var sha1 = new SHA1CryptoServiceProvider();

            byte[] result = sha1.ComputeHash(byte_buff);
            sha1.Dispose();

            // UrlTokenEncode replaces + and / with - and _ and swaps the padding for its count.
            // The 20-byte hash gives 27 characters plus "1", 28 in all.
            return HttpServerUtility.UrlTokenEncode(result);
        }

        public static string Encode(string str)
        {
            byte[] bufferIN = Encoding.UTF8.GetBytes(str);
            return HttpServerUtility.UrlTokenEncode(bufferIN);
        }

        public static string Decode(string str)
        {
            byte[] bufferIN = HttpServerUtility.UrlTokenDecode(str);
            return Encoding.UTF8.GetString(bufferIN);
        }

        /// <summary>
        /// Takes a node and iterotes trought it's childnodes and generates
        /// Json string 
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static string XmlToJSON(XmlNode node)
        {
            var sbJSON = new StringBuilder();
            // The outer braces wrap the node under its own name, as in { "a": { ... } }.
            sbJSON.Append("{ ");
            XmlToJSONnode(sbJSON, node, true);
            sbJSON.Append("}");
            return sbJSON.ToString();
        }

        public static DataRow DataRowFromXml(string xml)
        {
            DataSet ds = new DataSet();
            using (StringReader sr = new StringReader(xml)){ ds.ReadXml(sr); }

            // ReadXml infers the schema. Only the first row of the first table is returned, and an
            // input with no rows throws.
            return ds.Tables[0].Rows[0];
        }


        //  XmlToJSONnode:  Output an XmlElement, possibly as part of a higher array
        private static void XmlToJSONnode(StringBuilder sbJSON, XmlNode node, bool showNodeName)
        {
            if (showNodeName)
                sbJSON.Append("\"" + SafeJSON(node.Name) + "\": ");
            sbJSON.Append("{");
            // Build a sorted list of key-value pairs
            //  where   key is case-sensitive nodeName
            //          value is an ArrayList of string or XmlElement
            //  so that we know whether the nodeName is an array or not.
            var childNodes = new SortedList();

            //  Add in all node attributes
            if (node.Attributes != null)
                foreach (XmlAttribute attr in node.Attributes)
                    StoreChildNode(childNodes, attr.Name, attr.InnerText);

            //  Add in all nodes
            foreach (XmlNode cnode in node.ChildNodes)
            {
                // Attributes, text and child elements share one key space. An attribute and a
                // child element with the same name end up in one array, and text is stored under
                // "value".
                if (cnode is XmlText)
                    StoreChildNode(childNodes, "value", cnode.InnerText);
                else if (cnode is XmlElement)
                    StoreChildNode(childNodes, cnode.Name, cnode);
            }

            // Now output all stored info
            bool more = false;
            // SortedList orders keys by name, so the output follows key order, not document order.
            // <a x="1"><b>2</b><b>3</b></a> gives "a": { "b": [ "2", "3" ], "x": "1" }.
            foreach (string childname in childNodes.Keys)
            {
                var alChild = (ArrayList)childNodes[childname];
                // A name seen once with plain text becomes a simple property. Repeated names and
                // nested elements become arrays.
                if (alChild.Count == 1 && alChild[0] is string)
                {
                    more = true;
                    OutputNode(childname, alChild[0], sbJSON, true);
                }
                else
                {
                    sbJSON.Append(" \"" + SafeJSON(childname) + "\": [ ");
                    foreach (object Child in alChild)
                    {
                        more = true;
                        OutputNode(childname, Child, sbJSON, false);
                    }
                    // This removes the ", " that OutputNode appends after the last array item.
                    if (more) sbJSON.Remove(sbJSON.Length - 2, 2);
                    sbJSON.Append(" ], ");
                }
            }
            if (more) sbJSON.Remove(sbJSON.Length - 2, 2);
            sbJSON.Append(" }");
        }

        //  StoreChildNode: Store data associated with each nodeName so that we know whether we should
        //  output it as an array or not.
        private static void StoreChildNode(SortedList childNodeNames, string nodeName, object nodeValue)
        {
            // Pre-process nodeValue
            if (nodeValue is XmlElement)
            {
                // Convert  <aa></aa> into "aa", null
                var oElement = (XmlElement)nodeValue;
                // An element without attributes collapses to null when it is empty, or to its text
                // when it holds only text. Otherwise it is kept and rendered as an object.
                if (oElement.Attributes.Count == 0)
                {
                    XmlNodeList nl = oElement.ChildNodes;
                    if (nl.Count == 0)
                        nodeValue = null;
                    else if (nl.Count == 1 && nl[0] is XmlText)
                        nodeValue = nl[0].InnerText;
                }
            }
            // Add nodeValue to ArrayList associated with each nodeName
            // If nodeName doesn't exist then add it
            var oValuesAL = childNodeNames[nodeName] as ArrayList ?? new ArrayList();

            // Repeated names append to the same list, which is what makes them arrays later.
            oValuesAL.Add(nodeValue);

            childNodeNames[nodeName] = oValuesAL;
        }

        private static void OutputNode(string childname, object alChild, StringBuilder sbJSON, bool showNodeName)
        {
            if (alChild == null)
            {
                if (showNodeName)
                    sbJSON.Append("\"" + SafeJSON(childname) + "\": ");
                sbJSON.Append("null");
            }
            else if (alChild is string)
            {
                if (showNodeName)
                    sbJSON.Append("\"" + SafeJSON(childname) + "\": ");
                string sChild = (string)alChild;
                // String values are trimmed, so leading and trailing whitespace in element text is
                // lost.
                sChild = sChild.Trim();
                sbJSON.Append("\"" + SafeJSON(sChild) + "\"");
            }
            else
                XmlToJSONnode(sbJSON, (XmlElement)alChild, showNodeName);
            // A trailing ", " is always written. The caller strips the last one.
            sbJSON.Append(", ");
        }

        // Make a string safe for JSON
        internal static string SafeJSON(string sIn)
        {
            var sbOut = new StringBuilder(sIn.Length);
            foreach (char ch in sIn)
            {
                if (Char.IsControl(ch) || ch == '\'')
                {
                    int ich = ch;
                    sbOut.Append(@"\u" + ich.ToString("x4"));
                    continue;
                }
                // Quote, backslash and slash are escaped with a backslash.
                if (ch == '\"' || ch == '\\' || ch == '/')
                {
                    sbOut.Append('\\');
                }
                sbOut.Append(ch);
            }
            return sbOut.ToString();
        }

    }
}
