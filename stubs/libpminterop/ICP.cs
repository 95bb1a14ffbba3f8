// Stand-in for libpointmatcher's ICP as the SWIG wrapper exposes it (libpminterop.PM.ICP): a real
// point-to-point ICP (k-d tree nearest neighbours, trimmed outlier filter, rigid fit by SVD with
// MathNet.Numerics), stopped by an iteration count or a small change, configured from
// libpointmatcher's YAML format (YamlDotNet). Keys it does not use are read and ignored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using YamlDotNet.RepresentationModel;
using Matrix = libpminterop.SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t;

namespace libpminterop
{
    public partial class PM
    {
        /// <summary>
        /// Unlike libpointmatcher, this stub ignores the YAML's data filters, error minimizer and
        /// inspectors. It therefore never filters points and always fits point-to-point, even where
        /// libpointmatcher would build the listed modules, such as a point-to-plane minimizer.
        /// </summary>
        public class Transformations
        {
            /// <summary>Moves the points in place by the 4x4 rigid transformation.</summary>
            public void apply(DataPoints points, Matrix t)
            {
                Matrix f = points.features;
                for (int c = 0; c < f.cols; c++)
                {
                    float x = f[0, c], y = f[1, c], z = f[2, c];
                    for (int r = 0; r < 3; r++) f[r, c] = t[r, 0] * x + t[r, 1] * y + t[r, 2] * z + t[r, 3];
                }
            }
        }

        public class ICP
        {
            public Transformations transformations = new Transformations();
            int knn = 1;
            double ratio = 0.85;
            int maxIterationCount = 40;
            double minDiffRotErr = 0.001, minDiffTransErr = 0.01;
            int smoothLength = 4;
            double finalSquaredDistance;
            int readingCount, referenceCount;

            public void setDefault()
            {
                knn = 1; ratio = 0.85; maxIterationCount = 40;
                minDiffRotErr = 0.001; minDiffTransErr = 0.01; smoothLength = 4;
            }

            /// <summary>Reads the matcher, outlier filter and checkers; a missing file throws.</summary>
            public void loadFromYaml(string path)
            {
                setDefault();
                YamlStream yaml = new YamlStream();
                using (StreamReader reader = new StreamReader(path)) yaml.Load(reader);
                if (yaml.Documents.Count == 0 || !(yaml.Documents[0].RootNode is YamlMappingNode root)) return;
                ratio = 1.0;
                foreach (var (name, args) in Modules(root, "matcher"))
                    if (name == "KDTreeMatcher") knn = (int)Number(args, "knn", knn);
                foreach (var (name, args) in Modules(root, "outlierFilters"))
                    if (name == "TrimmedDistOutlierFilter") ratio = Number(args, "ratio", 0.85);
                foreach (var (name, args) in Modules(root, "transformationCheckers"))
                {
                    if (name == "CounterTransformationChecker") maxIterationCount = (int)Number(args, "maxIterationCount", 40);
                    if (name == "DifferentialTransformationChecker")
                    {
                        minDiffRotErr = Number(args, "minDiffRotErr", minDiffRotErr);
                        minDiffTransErr = Number(args, "minDiffTransErr", minDiffTransErr);
                        smoothLength = (int)Number(args, "smoothLength", smoothLength);
                    }
                }
            }

            // A module list: a sequence of names or of one-key mappings, or one module alone.
            static IEnumerable<(string, YamlMappingNode)> Modules(YamlMappingNode root, string key)
            {
                if (!root.Children.TryGetValue(new YamlScalarNode(key), out YamlNode node)) yield break;
                IEnumerable<YamlNode> items = node is YamlSequenceNode seq ? seq.Children : new[] { node };
                foreach (YamlNode item in items)
                {
                    if (item is YamlScalarNode scalar) yield return (scalar.Value, null);
                    else if (item is YamlMappingNode map)
                        foreach (var entry in map.Children)
                            yield return (((YamlScalarNode)entry.Key).Value, entry.Value as YamlMappingNode);
                }
            }

            static double Number(YamlMappingNode args, string key, double fallback) =>
                args != null && args.Children.TryGetValue(new YamlScalarNode(key), out YamlNode v) && v is YamlScalarNode s
                    ? double.Parse(s.Value, CultureInfo.InvariantCulture) : fallback;

            public Matrix process(DataPoints reading, DataPoints reference) => compute(reading, reference, Identity());

            public Matrix process(DataPoints reading, DataPoints reference, Matrix initial) => compute(reading, reference, initial);

            /// <summary>The 4x4 that moves the reading onto the reference, starting from initial.</summary>
            public Matrix compute(DataPoints reading, DataPoints reference, Matrix initial)
            {
                double[][] read = Points(reading), refs = Points(reference);
                readingCount = read.Length;
                referenceCount = refs.Length;
                if (read.Length == 0 || refs.Length == 0) throw new InvalidOperationException("ICP needs points in the reading and the reference.");
                KdTree tree = new KdTree(refs);
                Matrix<double> t = Matrix<double>.Build.Dense(4, 4, (r, c) => initial[r, c]);
                Queue<(double rot, double trans)> changes = new Queue<(double, double)>();
                for (int iteration = 0; iteration < maxIterationCount; iteration++)
                {
                    List<(double[] p, double[] q, double d2)> pairs = Match(read, tree, t);
                    Matrix<double> step = Fit(pairs);
                    t = step * t;
                    double rotation = Math.Acos(Math.Clamp((step[0, 0] + step[1, 1] + step[2, 2] - 1) / 2, -1, 1));
                    double translation = Math.Sqrt(step[0, 3] * step[0, 3] + step[1, 3] * step[1, 3] + step[2, 3] * step[2, 3]);
                    changes.Enqueue((rotation, translation));
                    if (changes.Count > smoothLength) changes.Dequeue();
                    if (changes.Count == smoothLength && changes.Average(c => c.rot) < minDiffRotErr
                        && changes.Average(c => c.trans) < minDiffTransErr) break;
                }
                List<(double[] p, double[] q, double d2)> final = Match(read, tree, t);
                finalSquaredDistance = final.Average(pair => pair.d2);
                Matrix result = new Matrix(4, 4);
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) result[r, c] = (float)t[r, c];
                return result;
            }

            public float getFinalSquaredDistance() => (float)finalSquaredDistance;
            /// <summary>
            /// These are the raw point counts, because this stub applies no reading or reference
            /// data filters. libpointmatcher counts the points left after those filters.
            /// </summary>
            public int getPrefilteredReadingPtsCount() => readingCount;
            public int getPrefilteredReferencePtsCount() => referenceCount;

            static Matrix Identity()
            {
                Matrix m = new Matrix(4, 4);
                for (int i = 0; i < 4; i++) m[i, i] = 1;
                return m;
            }

            static double[][] Points(DataPoints dp) =>
                Enumerable.Range(0, dp.Count).Select(c => new double[] { dp.features[0, c], dp.features[1, c], dp.features[2, c] }).ToArray();

            // Pairs each moved reading point with its k nearest reference points, keeping the closest ratio.
            List<(double[] p, double[] q, double d2)> Match(double[][] read, KdTree tree, Matrix<double> t)
            {
                var pairs = new List<(double[] p, double[] q, double d2)>();
                foreach (double[] r in read)
                {
                    double[] p = new double[3];
                    for (int i = 0; i < 3; i++) p[i] = t[i, 0] * r[0] + t[i, 1] * r[1] + t[i, 2] * r[2] + t[i, 3];
                    foreach (var (q, d2) in tree.Nearest(p, knn)) pairs.Add((p, q, d2));
                }
                int keep = Math.Max(3, (int)Math.Ceiling(pairs.Count * ratio));
                return pairs.OrderBy(pair => pair.d2).Take(keep).ToList();
            }

            // The rigid motion that best moves the p onto the q, in the least-squares sense.
            static Matrix<double> Fit(List<(double[] p, double[] q, double d2)> pairs)
            {
                Vector<double> pc = Vector<double>.Build.Dense(3), qc = Vector<double>.Build.Dense(3);
                foreach (var (p, q, _) in pairs) { pc += Vector<double>.Build.Dense(p); qc += Vector<double>.Build.Dense(q); }
                pc /= pairs.Count;
                qc /= pairs.Count;
                Matrix<double> h = Matrix<double>.Build.Dense(3, 3);
                foreach (var (p, q, _) in pairs)
                    h += (Vector<double>.Build.Dense(p) - pc).OuterProduct(Vector<double>.Build.Dense(q) - qc);
                var svd = h.Svd(true);
                Matrix<double> v = svd.VT.Transpose(), ut = svd.U.Transpose();
                Matrix<double> rot = v * ut;
                if (rot.Determinant() < 0)
                {
                    v.SetColumn(2, -v.Column(2));
                    rot = v * ut;
                }
                Vector<double> tr = qc - rot * pc;
                Matrix<double> step = Matrix<double>.Build.DenseIdentity(4);
                step.SetSubMatrix(0, 0, rot);
                for (int i = 0; i < 3; i++) step[i, 3] = tr[i];
                return step;
            }
        }

        /// <summary>A k-d tree over 3D points for nearest neighbour queries.</summary>
        class KdTree
        {
            readonly double[][] points;
            readonly int[] order;

            public KdTree(double[][] points)
            {
                this.points = points;
                order = Enumerable.Range(0, points.Length).ToArray();
                Build(0, points.Length, 0);
            }

            void Build(int lo, int hi, int axis)
            {
                if (hi - lo <= 1) return;
                Array.Sort(order, lo, hi - lo, Comparer<int>.Create((a, b) => points[a][axis].CompareTo(points[b][axis])));
                int mid = (lo + hi) / 2;
                Build(lo, mid, (axis + 1) % 3);
                Build(mid + 1, hi, (axis + 1) % 3);
            }

            /// <summary>The k nearest points to p with their squared distances, nearest first.</summary>
            public List<(double[] q, double d2)> Nearest(double[] p, int k)
            {
                List<(double[] q, double d2)> best = new List<(double[], double)>();
                Search(p, k, 0, order.Length, 0, best);
                return best;
            }

            void Search(double[] p, int k, int lo, int hi, int axis, List<(double[] q, double d2)> best)
            {
                if (hi <= lo) return;
                int mid = (lo + hi) / 2;
                double[] q = points[order[mid]];
                double d2 = (q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]) + (q[2] - p[2]) * (q[2] - p[2]);
                if (best.Count < k || d2 < best[best.Count - 1].d2)
                {
                    int at = best.FindIndex(b => b.d2 > d2);
                    best.Insert(at < 0 ? best.Count : at, (q, d2));
                    if (best.Count > k) best.RemoveAt(k);
                }
                double diff = p[axis] - q[axis];
                int next = (axis + 1) % 3;
                if (diff < 0) Search(p, k, lo, mid, next, best); else Search(p, k, mid + 1, hi, next, best);
                if (best.Count < k || diff * diff < best[best.Count - 1].d2)
                {
                    if (diff < 0) Search(p, k, mid + 1, hi, next, best); else Search(p, k, lo, mid, next, best);
                }
            }
        }
    }
}
