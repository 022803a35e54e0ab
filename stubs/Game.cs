// Stand-in for the game (Game.exe) and its map tool (d2hackmap/d2hackmap.exe), host programs that
// can't be had here: it appends its own name, its arguments and its working folder to
// stand-in.log in its working folder, then exits.
using System;
using System.IO;

static class Game {
    static void Main(string[] args) {
        string name = Path.GetFileName(typeof(Game).Assembly.Location);
        File.AppendAllText("stand-in.log", name + " " + string.Join(" ", args) + " " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
