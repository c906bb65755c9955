// Stand-in for the TakeSynch installer (takesynch-<version>-Setup.exe): it installs nothing; it prints the
// arguments it was started with and writes them to Setup.log beside itself.
using System;
using System.IO;

internal static class Setup
{
    private static void Main(string[] args)
    {
        string line=string.Join(" ",args);
        Console.WriteLine(line);
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Setup.log"),line);
    }
}
