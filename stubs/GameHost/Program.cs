// Stand-in for the game's executable: starts the host in the current folder and reads typed commands from standard input.
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var host = Host.Start(Directory.GetCurrentDirectory(), args);
            Console.WriteLine("ready (commands: screen, click, hover, drag, scroll, set, key, scene, open, frames, quit)");
            string line;
            while (host.Running && (line = Console.ReadLine()) != null)
                Console.Write(host.Run(line));
            return 0;
        }
    }
}
