using System;
using System.IO;
using SqlFormatter.Core;

namespace SqlFormatter.Examples
{
    /// <summary>
    /// Formats one .sql file with the saved settings, as the package's format command does, and
    /// prints the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2) { Console.Error.WriteLine("Использование: FormatSql <файл.sql> [файл настроек]"); return 1; }
            try {
                // Without a second argument the store uses its default per-user file, as the package does.
                var options = new SettingsStore(args.Length > 1 ? args[1] : null).Load();
                Console.Write(new SqlFormattingService().Format(File.ReadAllText(args[0]), options));
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
    }
}
