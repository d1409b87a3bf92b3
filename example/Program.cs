/*
 * The host's part: builds the stand-in world and the local player, loads the plug-in as BepInEx
 * would, then runs frames and reads one command a line from standard input (see Host.Help).
 */
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string output = host.Execute(line);
                if (output == null) break;
                if (output.Length > 0) Console.WriteLine(output);
            }
            host.Dispose();
            return 0;
        }
    }
}
