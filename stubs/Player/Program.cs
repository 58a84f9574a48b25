// Stands in for Unity's player: starts the game through the stand-in's PlayerLoop from CaseBootstrap's assembly,
// reads one command a line from standard input (press, hold, wait, click, slide, focus, quit), runs a frame
// after each and prints what that frame drew, the sounds started and the resolutions set.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        PlayerLoop.Start(typeof(CaseBootstrap).Assembly);
        Show();
        string line;
        while (PlayerLoop.Running && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            if (words[0] == "quit") break;
            if (Run(words[0], words.Skip(1).ToArray())) Show();
            else Console.Error.WriteLine("not understood: " + line);
        }
        if (PlayerLoop.Running) PlayerLoop.Close();
    }

    static bool Run(string command, string[] args)
    {
        KeyCode key = default;
        bool keyGiven = args.Length > 0 && Enum.TryParse(args[0], true, out key);
        switch (command)
        {
            case "press" when keyGiven:
                PlayerLoop.Press(key); PlayerLoop.Release(key); return true;
            case "hold" when keyGiven && args.Length == 2 && Number(args[1], out float seconds):
                PlayerLoop.Press(key); Frames(seconds); PlayerLoop.Release(key); return true;
            case "wait" when args.Length == 1 && Number(args[0], out float waited):
                Frames(waited); return true;
            case "click" when args.Length == 2 && Number(args[0], out float x) && Number(args[1], out float y):
                PlayerLoop.Click(x, y); return true;
            case "click" when args.Length > 0:
                string text = string.Join(' ', args);
                if (!PlayerLoop.Click(text) && !(args.Length > 1 && int.TryParse(args[^1], out int nth) && PlayerLoop.Click(string.Join(' ', args[..^1]), nth)))
                    Console.Error.WriteLine("no button: " + text);
                return true;
            case "slide" when args.Length == 2 && int.TryParse(args[0], out int slider) && Number(args[1], out float value):
                if (!PlayerLoop.Slide(slider, value)) Console.Error.WriteLine("no slider " + args[0]);
                return true;
            case "focus" when args.Length == 1 && (args[0] == "on" || args[0] == "off"):
                PlayerLoop.Focus(args[0] == "on"); return true;
            default:
                return false;
        }
    }

    static bool Number(string text, out float value) { return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value); }

    static void Frames(float seconds)
    {
        // The frames run back to back with no real time passing, so the game's clock moves only
        // with commands. Unity's player runs frames on its own as real time passes.
        for (int i = 0; i < Math.Round(seconds / PlayerLoop.Step) && PlayerLoop.Running; i++) PlayerLoop.Frame();
    }

    static void Show()
    {
        // Every understood command, even press, is followed by one more frame here before
        // printing.
        if (PlayerLoop.Running) PlayerLoop.Frame();
        foreach (DrawnItem item in PlayerLoop.Drawn)
        {
            string text = item.Text.Replace("\n", "\\n");
            if (item.Kind == "button") Console.WriteLine("button: " + text + (item.Enabled ? "" : " (disabled)"));
            else if (item.Kind != "texture" || text.Length > 0) Console.WriteLine(item.Kind + ": " + text);
        }
        foreach (string sound in PlayerLoop.Sounds) Console.WriteLine("sound: " + sound);
        foreach (string resolution in PlayerLoop.Resolutions) Console.WriteLine("resolution: " + resolution);
        PlayerLoop.Sounds.Clear(); PlayerLoop.Resolutions.Clear();
        Console.WriteLine("--");
    }
}
