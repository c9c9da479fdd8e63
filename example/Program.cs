using System;

namespace PortalTweaks.Example
{
    /// <summary>Reads one command a line from stdin until "quit" or the end of input.</summary>
    public static class Program
    {
        public static void Main()
        {
            using (var host = new Host())
            {
                Console.WriteLine("World ready. Type a command (place, item, interact, teleport, wait, status, ... quit).");
                string line;
                while ((line = Console.ReadLine()) != null && host.Execute(line))
                {
                }
            }
        }
    }
}
