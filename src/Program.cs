/*
 * Console entry point that checks args[0] and args[1] for a newer version and, if there is one,
 * installs it from args[2] and args[3], printing each result.
 */
using System;

namespace LordaBex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string? version = Updater.Check(args[0], args[1]).GetAwaiter().GetResult();
            Console.WriteLine(version ?? "No update");
            if (version is not null)
            {
                Console.WriteLine(Updater.InstallUpdate(args[2], args[3]));
            }
        }
    }
}
