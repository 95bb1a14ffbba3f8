// Stand-in for the Kinect v2 (namespace Windows.Kinect) and its DepthSourceManager script. There is
// no device: the depth frame is read from a plain PGM file (P2, depth in mm, values up to 65535)
// named by the environment variable KINECT_DEPTH_PGM. With no frame, GetFrameDescription() is null.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Windows.Kinect
{
    public class KinectSensor
    {
        static readonly KinectSensor sensor = new KinectSensor();
        public static KinectSensor GetDefault() => sensor;
        public bool IsOpen { get; private set; }
        public void Open() { IsOpen = true; }
    }

    public class FrameDescription
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }
}

public class DepthSourceManager : MonoBehaviour
{
    public const string FrameSetting = "KINECT_DEPTH_PGM";
    ushort[] data;

    /// <summary>Reads the current frame; null when no readable frame file is set.</summary>
    public Windows.Kinect.FrameDescription GetFrameDescription()
    {
        data = null;
        string path = Environment.GetEnvironmentVariable(FrameSetting);
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        string[] tokens = File.ReadAllLines(path).Select(l => l.Split('#')[0])
            .SelectMany(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        if (tokens.Length < 4 || tokens[0] != "P2") return null;
        int width = int.Parse(tokens[1]), height = int.Parse(tokens[2]);
        if (tokens.Length < 4 + width * height) return null;
        data = tokens.Skip(4).Take(width * height).Select(ushort.Parse).ToArray();
        return new Windows.Kinect.FrameDescription { Width = width, Height = height };
    }

    /// <summary>Depth in mm, row-major, of the frame last described.</summary>
    public ushort[] GetData() => data;
}
