// The start: builds the scene named by the first argument, then runs one step of frames per typed
// line from standard input and prints the screen after it, until the input ends or the program quits.
//   sequencer [--element NAME=MESH[,CONFIG]]... [--file SCAN]...
//   clouds [--experiment NAME] [--refs REF[,REF]...]
using System;
using System.Collections.Generic;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        string scene = args.Length > 0 ? args[0] : string.Empty;
        List<(string, string, string)> elements = new List<(string, string, string)>();
        List<string> files = new List<string>();
        List<string> references = new List<string>();
        string experiment = string.Empty;
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            if (args[i] == "--element")
            {
                string[] parts = value.Split('=', 2);
                string[] mesh = parts.Length > 1 ? parts[1].Split(',') : new[] { string.Empty };
                elements.Add((parts[0], mesh[0], mesh.Length > 1 ? mesh[1] : "default.yaml"));
            }
            else if (args[i] == "--file") files.Add(value);
            else if (args[i] == "--experiment") experiment = value;
            else if (args[i] == "--refs") references.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries));
            else return Usage("unknown option " + args[i]);
        }
        if (scene == "sequencer") Scenes.BuildSequencer(elements, files);
        else if (scene == "clouds") Scenes.BuildClouds(experiment, references);
        else return Usage("name a scene");

        Show(Scenes.Step(string.Empty));
        string line;
        while (!UnityEngine.PlayerLoop.quitRequested && (line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Show(Scenes.Step(line));
        }
        Console.WriteLine(UnityEngine.PlayerLoop.quitRequested ? "Quit." : "End of input.");
        return 0;
    }

    static void Show(List<string> screens)
    {
        foreach (string screen in screens)
        {
            Console.WriteLine("--- screen ---");
            Console.WriteLine(screen);
        }
    }

    static int Usage(string problem)
    {
        Console.Error.WriteLine(problem + ". Usage:\n  sequencer [--element NAME=MESH[,CONFIG]]... [--file SCAN]...\n"
            + "  clouds [--experiment NAME] [--refs REF[,REF]...]");
        return 2;
    }
}
