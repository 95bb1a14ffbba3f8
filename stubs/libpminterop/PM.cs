// Stand-in for the C# (SWIG) wrapper of libpointmatcher (namespace libpminterop): point sets
// (ASCII .vtk and .ply), the opaque Eigen matrix, and a real point-to-point ICP configured from
// libpointmatcher's YAML format. Only the members that the project's code calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace libpminterop
{
    public static class libpm
    {
        public const string NABO_VERSION = "1.0.7-standin";
        public const string POINTMATCHER_VERSION = "1.3.1-standin";
        public const string WRAPPER_VERSION = "0.1.0-standin";
    }

    /// <summary>A dense float matrix stored column-major, as Eigen stores it.</summary>
    public class SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t
    {
        internal readonly int rows, cols;
        internal readonly float[] values;

        internal SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t(int rows, int cols, float[] values = null)
        {
            this.rows = rows;
            this.cols = cols;
            this.values = values ?? new float[rows * cols];
        }

        internal float this[int row, int col]
        {
            get => values[col * rows + row];
            set => values[col * rows + row] = value;
        }

        internal SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t Copy() => new(rows, cols, (float[])values.Clone());
    }

    public partial class PM
    {
        public static int getMatrixRows(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m) => m.rows;
        public static int getMatrixColumns(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m) => m.cols;

        /// <summary>The matrix's values, column-major.</summary>
        public static float[] mapMatrixToArray(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m) => (float[])m.values.Clone();

        /// <summary>A rows x cols matrix of the first rows*cols values, read column-major.</summary>
        public static SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t mapArrayToMatrix(float[] values, int rows, int cols)
        {
            float[] copy = new float[rows * cols];
            Array.Copy(values, copy, copy.Length);
            return new SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t(rows, cols, copy);
        }

        /// <summary>Points as columns: feature rows x, y, z and pad (1).</summary>
        public class DataPoints
        {
            public SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t features { get; set; }
            public List<string> featureLabels { get; set; }
            public SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t descriptors { get; set; }
            public List<string> descriptorLabels { get; set; }

            public DataPoints()
            {
                features = new(0, 0);
                featureLabels = new List<string>();
                descriptors = new(0, 0);
                descriptorLabels = new List<string>();
            }

            /// <summary>Copies all four, as the C++ constructor does.</summary>
            public DataPoints(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t features, List<string> featureLabels,
                SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t descriptors, List<string> descriptorLabels)
            {
                this.features = features.Copy();
                this.featureLabels = new List<string>(featureLabels);
                this.descriptors = descriptors.Copy();
                this.descriptorLabels = new List<string>(descriptorLabels);
            }

            internal int Count => features.cols;

            /// <summary>Appends a feature: a 1 x N row.</summary>
            public void addFeature(string name, SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t row)
            {
                int n = featureLabels.Count == 0 ? row.cols : features.cols;
                if (row.cols != n) throw new ArgumentException("Feature " + name + " has " + row.cols + " points, not " + n + ".");
                var grown = new SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t(featureLabels.Count + 1, n);
                for (int c = 0; c < n; c++)
                {
                    for (int r = 0; r < featureLabels.Count; r++) grown[r, c] = features[r, c];
                    grown[featureLabels.Count, c] = row[0, c];
                }
                features = grown;
                featureLabels.Add(name);
            }

            internal static DataPoints FromXyz(List<float[]> points)
            {
                var m = new SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t(4, points.Count);
                for (int c = 0; c < points.Count; c++)
                {
                    m[0, c] = points[c][0]; m[1, c] = points[c][1]; m[2, c] = points[c][2]; m[3, c] = 1;
                }
                return new DataPoints { features = m, featureLabels = new List<string> { "x", "y", "z", "pad" } };
            }

            /// <summary>Loads an ASCII legacy .vtk (POINTS) or an ASCII .ply (vertex x y z). Throws when it can't.</summary>
            public static DataPoints load(string path)
            {
                string[] lines = File.ReadAllLines(path);
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".vtk") return FromXyz(ReadVtk(lines, path));
                if (ext == ".ply") return FromXyz(ReadPly(lines, path));
                // Only ASCII .vtk and .ply files are read here. libpointmatcher's DataPoints.load
                // also reads .csv and .pcd files and binary formats, and it loads descriptors as
                // well as x, y, z.
                throw new InvalidDataException("Cannot load " + path + ": only ASCII .vtk and .ply are read.");
            }

            static List<float[]> ReadVtk(string[] lines, string path)
            {
                int at = Array.FindIndex(lines, l => l.TrimStart().StartsWith("POINTS", StringComparison.OrdinalIgnoreCase));
                if (at < 0) throw new InvalidDataException(path + " has no POINTS section.");
                int n = int.Parse(lines[at].Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture);
                float[] numbers = lines.Skip(at + 1).SelectMany(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Take(3 * n).Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                if (numbers.Length < 3 * n) throw new InvalidDataException(path + " holds fewer than " + n + " points.");
                return Enumerable.Range(0, n).Select(i => new[] { numbers[3 * i], numbers[3 * i + 1], numbers[3 * i + 2] }).ToList();
            }

            static List<float[]> ReadPly(string[] lines, string path)
            {
                if (lines.Length == 0 || lines[0].Trim() != "ply" || !lines.Any(l => l.StartsWith("format ascii")))
                    throw new InvalidDataException(path + " is not an ASCII ply file.");
                int n = 0, end = -1;
                List<string> properties = new List<string>();
                bool inVertex = false;
                for (int i = 0; i < lines.Length && end < 0; i++)
                {
                    string[] t = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length == 0) continue;
                    if (t[0] == "element") { inVertex = t[1] == "vertex"; if (inVertex) n = int.Parse(t[2], CultureInfo.InvariantCulture); }
                    else if (t[0] == "property" && inVertex) properties.Add(t[t.Length - 1]);
                    else if (t[0] == "end_header") end = i;
                }
                int[] xyz = { properties.IndexOf("x"), properties.IndexOf("y"), properties.IndexOf("z") };
                if (end < 0 || xyz.Contains(-1)) throw new InvalidDataException(path + " has no vertex x y z.");
                return lines.Skip(end + 1).Where(l => l.Trim().Length > 0).Take(n)
                    .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Select(t => xyz.Select(k => float.Parse(t[k], CultureInfo.InvariantCulture)).ToArray()).ToList();
            }

            /// <summary>Saves the points as an ASCII legacy .vtk.</summary>
            public void save(string path)
            {
                // This stub writes ASCII VTK whatever the extension of path, and only the x, y, z
                // feature rows. libpointmatcher's save picks the format from the extension (.csv,
                // .vtk, .ply, .pcd) and also writes the descriptors.
                StringBuilder s = new StringBuilder("# vtk DataFile Version 3.0\nFile saved by the libpointmatcher stand-in\nASCII\nDATASET POLYDATA\n");
                s.Append("POINTS " + Count + " float\n");
                for (int c = 0; c < Count; c++)
                    s.Append(F(features[0, c])).Append(' ').Append(F(features[1, c])).Append(' ').Append(F(features[2, c])).Append('\n');
                s.Append("VERTICES " + Count + " " + 2 * Count + "\n");
                for (int c = 0; c < Count; c++) s.Append("1 " + c + "\n");
                File.WriteAllText(path, s.ToString());
            }

            static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
