// Stand-in for DalneNo's desktop viewer app/dalneno.exe, which is another program and not in this repository.
// It only shows what the launcher handed it: its working directory and each argument, one a line, then exits 0.
using System;
using System.IO;

internal static class Viewer
{
    private static int Main(string[] args)
    {
        Console.WriteLine("cwd: " + Directory.GetCurrentDirectory());
        foreach (string argument in args) Console.WriteLine("arg: " + argument);
        return 0;
    }
}
