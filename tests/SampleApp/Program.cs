using System;
using SoltaDor;

namespace SampleApp
{
    /// <summary>
    /// Prints the lines of its own embedded resource, read through the entry assembly.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            foreach (string line in ResourceHelper.GetLinesFromResources("SampleApp.lines.txt"))
            {
                Console.WriteLine("[" + line + "]");
            }
        }
    }
}
