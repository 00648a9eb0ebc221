/*
 * Runs one update pass: each *.config file in the shared Ixvolix\Updates folder gets its own
 * Updater, which updates only if the file loads and an update is required; Logger is flushed last.
 */
using System;
using System.IO;

namespace GaltaVex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            new Logger();
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);

            foreach (string F in Directory.GetFiles(ConfigFile, "*.config"))
            {
                Updater U = new Updater();
                if (U.LoadFromFile(F, Path.GetFileNameWithoutExtension(F)) && U.IsUpdateRequired())
                    U.Update();
            }
            Logger.Flush();
        }
    }
}
