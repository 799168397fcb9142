using System;
using System.IO;
using BepInEx;
using RememberPassword;

/// <summary>
/// The plug-in loaded once, as the example loads it, with its config in a temporary folder.
/// </summary>
internal static class Game
{
    internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    internal static readonly Plugin Plugin;

    static Game()
    {
        Paths.ConfigPath = ConfigFolder;
        Plugin = Host.LoadPlugin();
    }

    /// <summary>
    /// Runs the example's commands and returns what they printed.
    /// </summary>
    internal static string Run(params string[] lines)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            foreach (string line in lines)
                Host.Run(line);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Without a session bus address the plug-in finds no keyring.
    /// </summary>
    internal static void WithKeyring(bool keyring, Action test)
    {
        string bus = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        if (!keyring)
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", null);
        try
        {
            test();
        }
        finally
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus);
        }
    }
}
