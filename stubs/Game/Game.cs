// Stand-in for the game, which isn't here: when started, it appends a line with its folder and
// arguments to started.txt beside it, and exits.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(dir, "started.txt"), "started in " + dir + " with [" + string.Join(" ", args) + "]\n");
    }
}
