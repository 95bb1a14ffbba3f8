using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// The scripts share static state (the scene, the key list, the cluster list), as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs every test in a fresh working directory holding the shipped data, and makes test data.</summary>
public static class Support
{
    public static readonly string Work = Path.Combine(Path.GetTempPath(), "tabletop-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Initialise()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "default.yaml"))) root = Path.GetDirectoryName(root);
        Directory.CreateDirectory(Path.Combine(Work, "data_tabletop", "TEMPLATE"));
        File.Copy(Path.Combine(root, "default.yaml"), Path.Combine(Work, "default.yaml"));
        foreach (string file in Directory.GetFiles(Path.Combine(root, "data_tabletop", "TEMPLATE")))
            File.Copy(file, Path.Combine(Work, "data_tabletop", "TEMPLATE", Path.GetFileName(file)));
        Directory.SetCurrentDirectory(Work);
    }

    /// <summary>Forgets the sequences, exports and depth frame of the test before.</summary>
    public static void CleanSlate()
    {
        foreach (string dir in Directory.GetDirectories(Path.Combine(Work, "data_tabletop")).Where(d => !d.EndsWith("TEMPLATE")))
            Directory.Delete(dir, true);
        if (Directory.Exists(Path.Combine(Work, "Keyframes"))) Directory.Delete(Path.Combine(Work, "Keyframes"), true);
        Environment.SetEnvironmentVariable(DepthSourceManager.FrameSetting, null);
        PlayerLoop.Reset();
    }

    public static List<Vector3> Grid(float x0, float x1, float y0, float y1, float z0, float z1, float step = 2.5f)
    {
        List<Vector3> points = new List<Vector3>();
        for (float x = x0; x <= x1 + 1e-3f; x += step)
            for (float y = y0; y <= y1 + 1e-3f; y += step)
                for (float z = z0; z <= z1 + 1e-3f; z += step)
                    points.Add(new Vector3(x, y, z));
        return points;
    }

    // Two meshes of 486 points as the README asks: x centred on 0, bottom at y = 0, centre of mass
    // at z = 0. A slab with three posts, which no turn about y maps onto itself, and a slab with a
    // central column.
    public static List<Vector3> Post() => Grid(-10, 10, 0, 2.5f, -10, 10).Concat(Grid(-10, -5, 5, 25, -10, -5))
        .Concat(Grid(5, 10, 5, 25, -10, -5)).Concat(Grid(-2.5f, 2.5f, 5, 47.5f, 5, 10)).ToList();
    public static List<Vector3> Wall() => Grid(-10, 10, 0, 2.5f, -10, 10).Concat(Grid(-2.5f, 2.5f, 5, 92.5f, -2.5f, 2.5f)).ToList();

    public static List<Vector3> Moved(List<Vector3> points, Vector3 by, float yaw = 0) =>
        points.Select(p => Quaternion.Euler(0, yaw, 0) * p + by).ToList();

    public static string Ply(string path, List<Vector3> points)
    {
        File.WriteAllText(path, "ply\nformat ascii 1.0\nelement vertex " + points.Count
            + "\nproperty float x\nproperty float y\nproperty float z\nend_header\n" + Lines(points));
        return path;
    }

    public static string Vtk(string path, List<Vector3> points)
    {
        File.WriteAllText(path, "# vtk DataFile Version 3.0\nscan\nASCII\nDATASET POLYDATA\nPOINTS " + points.Count + " float\n" + Lines(points));
        return path;
    }

    static string Lines(List<Vector3> points) =>
        string.Concat(points.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}\n", p.x, p.y, p.z)));

    /// <summary>Writes a depth frame and sets it as the depth camera's.</summary>
    public static string DepthFrame(int width, int height, Func<int, int, int> depth)
    {
        string path = Path.Combine(Work, "frame.pgm");
        IEnumerable<string> rows = Enumerable.Range(0, height).Select(y => string.Join(" ", Enumerable.Range(0, width).Select(x => depth(x, y))));
        File.WriteAllText(path, "P2\n" + width + " " + height + "\n65535\n" + string.Join("\n", rows) + "\n");
        Environment.SetEnvironmentVariable(DepthSourceManager.FrameSetting, path);
        return path;
    }

    /// <summary>What the action wrote to the console.</summary>
    public static string Console(Action action)
    {
        TextWriter original = System.Console.Out;
        StringWriter writer = new StringWriter();
        System.Console.SetOut(writer);
        try { action(); }
        finally { System.Console.SetOut(original); }
        return writer.ToString();
    }

    /// <summary>The typed lines run one step each; the screens shown, in order.</summary>
    public static List<string> Run(params string[] lines) => lines.SelectMany(Scenes.Step).ToList();

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + ", got " + actual);
}
