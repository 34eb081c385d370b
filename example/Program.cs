// The start: builds the scene and plays Unity's part on commands read from standard input, one a line,
// until end of input or "quit". See SCENE.md for the commands.
using System;
using System.Text;

public static class Program
{
    public static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        bool echo = Console.IsInputRedirected;
        Host.Start();
        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (echo && line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
            Host.Execute(line);
        }
    }
}
