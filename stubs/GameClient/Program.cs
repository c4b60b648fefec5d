// Stand-in for the game client: the real client is a game engine build that can't be had here.
// It only records that it was started, so the installer's launch can be seen.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt");
        File.AppendAllText(log, DateTime.Now.ToString("o") + " " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
