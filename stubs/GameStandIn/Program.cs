// Stand-in for the game's own programs that the updater starts: the game client YGOnline.exe
// and the login program YulgangLogin.exe (the same exe, copied under both names).
// It prints its own file name and its arguments on one line, appends that line to started.txt
// in its current folder, and exits.
using System;
using System.IO;

namespace GameStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var line = AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args);
            Console.WriteLine(line);
            File.AppendAllText("started.txt", line + Environment.NewLine);
        }
    }
}
