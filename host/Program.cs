/*
 * The host example: it does the loader's and the game's part for the plug-in and no more. It loads
 * the built SkillBooks.dll, lets the Chainloader create the [BepInPlugin] classes (Jotunn's, then the
 * plug-in's), sets up the game world and a local player, then reads one command a line and prints
 * what the game would show. Type "help" for the commands.
 */
using System;

namespace SkillBooksHost
{
    public static class Program
    {
        public static void Main()
        {
            var session = new Session(Console.Out);
            Console.WriteLine("Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                session.Execute(line);
            }
        }
    }
}
