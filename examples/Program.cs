// Runs one example: "reporting" (007 data classes) or "groups" (006 group list).
using System;

static class Program
{
    static void Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "reporting": Reporting.Run(); break;
            case "groups": Groups.Run(); break;
            default: Console.WriteLine("usage: Examples.exe reporting|groups"); break;
        }
    }
}
