// Stand-in for the game program with the mod loader: `Game GAMEFOLDER` boots the world, starts the
// plug-ins, then types each line of standard input into the console ('@' lines are host words).
using System;

namespace Game;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Game GAMEFOLDER < commands"); return 2; }
        var host = Host.Boot(args[0]);
        string line;
        while ((line = Console.In.ReadLine()) != null) host.Type(line);
        return 0;
    }
}
