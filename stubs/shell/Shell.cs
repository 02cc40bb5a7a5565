// Stand-in for the application shell that a package carries: it notes where it was started from
// and with which arguments, in shell.log in the data folder that the launcher hands it, and exits.
using System;
using System.IO;

internal static class Shell
{
    private static int Main(string[] arguments)
    {
        string line = AppDomain.CurrentDomain.BaseDirectory + " " + string.Join(" ", arguments);
        File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("LMU_TRAINER_DATA"), "shell.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
