/*
 * Small engine helpers: the content levels path beside the program, a path's file name, and log
 * lines written to standard error with a [DEngine] prefix.
 */
using System;
using System.IO;

namespace PelsaLor.DEngine
{
    public static class FileAccess
    {
        /// <summary>
        /// The levels folder of the game's content, beside the program.
        /// </summary>
        public static string GetLevelsDir()
        {
            return Path.Combine(AppContext.BaseDirectory, "Content", "Levels");
        }

        public static string GetFileNameFromPath(string path)
        {
            return Path.GetFileName(path);
        }
    }

    public static class Log
    {
        public static void Message(string message)
        {
            Console.Error.WriteLine("[DEngine] " + message);
        }
    }
}
