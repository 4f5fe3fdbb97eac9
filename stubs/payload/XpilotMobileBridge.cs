// Stand-in for the xPilot Mobile bridge: shows that it was started by printing the xPilot path the installer wrote beside it.
using System;
using System.IO;

static class Bridge
{
    static void Main()
    {
        Console.WriteLine("xPilot Mobile bridge (stand-in): " +
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-path.txt")));
    }
}
