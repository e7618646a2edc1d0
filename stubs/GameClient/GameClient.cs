// Stand-in for the game client (Bin32/JALTEVOClient.exe), which is not part of this project: it
// records how it was started, on stdout and in JALTEVOClient.log beside it, and exits.
using System;
using System.IO;

namespace GameClient
{
    public static class GameClient
    {
        public static void Main(string[] args)
        {
            string line = "JALTEVOClient started with [" + string.Join(" ", args) + "] in " + Directory.GetCurrentDirectory();
            Console.WriteLine(line);
            string exeDir = Path.GetDirectoryName(typeof(GameClient).Assembly.Location);
            File.AppendAllText(Path.Combine(exeDir, "JALTEVOClient.log"), line + Environment.NewLine);
        }
    }
}
