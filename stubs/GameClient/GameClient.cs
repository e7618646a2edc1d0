// Stand-in for the game client (Bin32/JALTEVOClient.exe), which is not part of this project: it
// records how it was started, on stdout and in <exe name>.log beside it, and exits. stubs/start
// and the sentinel test also lay it out as the game's launcher, under the name Sentinel.cs gives it.
using System;
using System.IO;

namespace GameClient
{
    public static class GameClient
    {
        public static void Main(string[] args)
        {
            string exe = typeof(GameClient).Assembly.Location;
            string name = Path.GetFileNameWithoutExtension(exe);
            string line = name + " started with [" + string.Join(" ", args) + "] in " + Directory.GetCurrentDirectory();
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), name + ".log"), line + Environment.NewLine);
        }
    }
}
