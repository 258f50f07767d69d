using System;

namespace Phalanx.Player
{
    /// <summary>
    /// The start: does the Unity player's part for Phalanx. Boots the game (scene builders,
    /// [RuntimeInitializeOnLoadMethod]s, the Title scene), then stands in for the screen,
    /// mouse and keyboard with one command a line from stdin (see <see cref="Session.Help"/>).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session();
            session.Boot();
            Console.WriteLine(session.Show());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string output = session.Execute(line);
                if (output == null) break;
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
