/*
 * Turns Kinect depth frames into libpm point clouds and fills the shared RegClusterList with
 * points. Initialise must run first: it opens the default sensor, stores the DepthSourceManager
 * that every frame-reading method queries, and sets the flag that makes DepthMapToIpp append the
 * box corners. Each frame-reading method takes the current frame description and depth array,
 * returns null when no description is available, and otherwise hands the array to a converter.
 * Converters either flip pixel coordinates and negate depth, or project pixels through
 * surfaceDistance and keep only points inside a box. Every returned cloud has x, y, z and a pad
 * feature of ones.
 */
using UnityEngine;
using System.Collections.Generic;
using libpminterop;

public class RegKinect : MonoBehaviour
{
    /// <summary>
    /// Static fields, shared by all callers and set by Initialise.
    /// </summary>
    private static Windows.Kinect.KinectSensor _Sensor;
    private static DepthSourceManager manager;
    private static bool addBoundaryPoints;

    public static void Initialise(string managerName, bool addBoundaryPoints)
    {
        _Sensor = Windows.Kinect.KinectSensor.GetDefault();
        // The sensor is opened only if it is not already open, so repeated calls do not reopen it.
        if (!_Sensor.IsOpen) _Sensor.Open();

        // GameObject.Find returns null for an unknown name, which the null check below reports.
        manager = (DepthSourceManager)GameObject.Find(managerName)?.GetComponent("DepthSourceManager");
        if (manager == null) throw new UnityException("Could not initialise sensor. DepthSourceManager not found.");

        // Read later by DepthMapToIpp to decide whether to append the box corners.
        RegKinect.addBoundaryPoints = addBoundaryPoints;
    }

    #region Testing

    /// <summary>
    /// Loads the reference cloud, takes the current full frame as the reading, then runs
    /// TestIcpTransformation, which also writes three VTK files, and logs the resulting matrix.
    /// </summary>
    public static void TryRegister(string reference_filename, DepthSourceManager depthManager)
    {
        PM.DataPoints reference = PM.DataPoints.load(reference_filename);

        PM.DataPoints reading = SensorToDataPoints();
        PM.DataPoints reading_out = reading;

        var T = RegHelper.TestIcpTransformation(reference, reading, out reading_out);
        RegHelper.DebugLogMatrix(T);
    }

    #endregion

    public static Windows.Kinect.FrameDescription getFrameDescription()
    {
        return manager.GetFrameDescription();
    }

    public static PM.DataPoints SensorToDataPoints()
    {
        PM.DataPoints Data = null;

        var depthFrameDesc = manager.GetFrameDescription();

        // Without a frame description, the method returns null and reads no depth data.
        if (depthFrameDesc != null)
        {
            var depthData = manager.GetData();
            Data = DepthMapToDataPoints(depthData, depthFrameDesc.Width, depthFrameDesc.Height);
        }
        return Data;
    }

    public static PM.DataPoints SensorToIpp(float surfaceDistance, Vector3 min, Vector3 max)
    {
        PM.DataPoints Data = null;

        var depthFrameDesc = manager.GetFrameDescription();

        if (depthFrameDesc != null)
        {
            var depthData = manager.GetData();
            Data = DepthMapToIpp(depthData, depthFrameDesc.Width, depthFrameDesc.Height, surfaceDistance, min, max);
        }
        return Data;
    }

    public static PM.DataPoints BuildClusterList(float clusterRange, float clusterMaxGap)
    {
        PM.DataPoints Data = null;

        var depthFrameDesc = manager.GetFrameDescription();

        if (depthFrameDesc != null)
        {
            var depthData = manager.GetData();
            // Both calls use the same depth array, so the clusters and the returned cloud come
            // from the same frame. RegClusterList is refilled as a side effect.
            DepthMapToClusterList(depthData, depthFrameDesc.Width, depthFrameDesc.Height,
                clusterRange, clusterMaxGap);
            Data = DepthMapToDataPoints(depthData, depthFrameDesc.Width, depthFrameDesc.Height);
        }
        return Data;
    }

    public static PM.DataPoints BuildIppClusterList(float surfaceDistance, Vector3 min, Vector3 max,
        float clusterRange, float clusterMaxGap)
    {
        PM.DataPoints Data = null;

        var depthFrameDesc = manager.GetFrameDescription();

        if (depthFrameDesc != null)
        {
            var depthData = manager.GetData();
            // As in BuildClusterList, only points inside the box reach the clusters, and the
            // returned cloud comes from the same frame.
            DepthMapToIppClusterList(depthData, depthFrameDesc.Width, depthFrameDesc.Height,
                surfaceDistance, min, max, clusterRange, clusterMaxGap);
            Data = DepthMapToIpp(depthData, depthFrameDesc.Width, depthFrameDesc.Height,
                surfaceDistance, min, max);
        }
        return Data;
    }

    public static PM.DataPoints PartialSensorToDataPoints(Vector3 min, Vector3 max)
    {
        PM.DataPoints Data = null;

        var depthFrameDesc = manager.GetFrameDescription();

        if (depthFrameDesc != null)
        {
            var depthData = manager.GetData();
            Data = PartialMapToDataPoints(depthData, depthFrameDesc.Width, depthFrameDesc.Height, min, max);
        }
        return Data;
    }

    /// <summary>
    /// The bounds are in the flipped output coordinates, where x is depthWidth minus the pixel
    /// column. With depthWidth 512, min.x 100 and max.x 200, pixel columns 312 to 412 are scanned,
    /// and clamping keeps the range inside the image.
    /// </summary>
    public static PM.DataPoints PartialMapToDataPoints(ushort[] depthData, int depthWidth, int depthHeight,
        Vector3 min, Vector3 max)
    {
        // reverse x/y axis and flip bounds
        int xmin = Mathf.FloorToInt(Mathf.Max(depthWidth - max.x, 0));
        int xmax = Mathf.CeilToInt(Mathf.Min(depthWidth - min.x, depthWidth - 1));

        int ymin = Mathf.FloorToInt(Mathf.Max(depthHeight - max.y, 0));
        int ymax = Mathf.CeilToInt(Mathf.Min(depthHeight - min.y, depthHeight - 1));

        // z is the negated depth, so only bounds at or below zero can select points.
        int zmin = Mathf.FloorToInt(min.z);
        int zmax = Mathf.CeilToInt(max.z);

        int xwidth = xmax - xmin + 1;
        int yheight = ymax - ymin + 1;
        // Buffers are sized for the whole rectangle; only the first size entries are filled and
        // passed on.
        int bufferSize = xwidth * yheight;

        int size = 0;
        float[][] temp = new float[4][];
        int dims = 4;

        for (int d = 0; d < dims; d++)
        {
            temp[d] = new float[bufferSize];
        }



        for (int y = ymin; y <= ymax; y++)
        {
            for (int x = xmin; x <= xmax; x++)
            {
                int index = x + y * depthWidth;
                // Depth is negated but not divided by 4, unlike the full-frame conversions, so the
                // z bounds are on the raw depth scale: a depth of 1200 gives z -1200.
                float z = 0 - depthData[index];
                if (z >= zmin && z <= zmax)
                {
                    temp[0][size] = 0 - x + depthWidth;
                    temp[1][size] = 0 - y + depthHeight;
                    temp[2][size] = z;
                    temp[3][size] = 1;
                    size++;
                }
            }
        }

        // Each feature becomes a 1×size row matrix built from the first size entries of its
        // buffer.
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matX = PM.mapArrayToMatrix(temp[0], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matY = PM.mapArrayToMatrix(temp[1], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matZ = PM.mapArrayToMatrix(temp[2], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matOne = PM.mapArrayToMatrix(temp[3], 1, size);

        PM.DataPoints Data = new PM.DataPoints();
        Data.addFeature("x", matX);
        Data.addFeature("y", matY);
        Data.addFeature("z", matZ);
        // The constant row of ones is the homogeneous coordinate that libpointmatcher expects as
        // the last feature row.
        Data.addFeature("pad", matOne);

        return Data;
    }


    /// <summary>
    /// Every pixel is assigned, including pixels whose depth is 0, after RegClusterList is cleared.
    /// </summary>
    private static void DepthMapToClusterList(ushort[] depthData, int depthWidth, int depthHeight,
        float clusterRange, float clusterMaxGap)
    {
        RegClusterList.Clear();

        for (int Y = 0; Y < depthHeight; Y++)
        {
            for (int X = 0; X < depthWidth; X++)
            {
                int index = X + (Y * depthWidth);

                float actualX = 0 - X + depthWidth;
                float actualY = 0 - Y + depthHeight;
                // The depth is promoted to int, so the division truncates toward zero: a depth of
                // 1001 gives -250.
                float actualZ = ((0 - depthData[index]) / 4);

                RegClusterList.Assign(new Vector3(actualX, actualY, actualZ), clusterRange, clusterMaxGap);
            }
        }
    }

    public static void DepthMapToIppClusterList(ushort[] depthData, int depthWidth, int depthHeight,
        float surfaceDistance, Vector3 min, Vector3 max,  float clusterRange, float clusterMaxGap)
    {
        RegClusterList.Clear();

        for (int Y = 0; Y < depthHeight; Y++)
        {
            for (int X = 0; X < depthWidth; X++)
            {
                int index = (X + (Y * depthWidth));

                // Offsets are measured from the image centre; for width 512, column 356 gives 100.
                float relativeX = X - (depthWidth / 2f);
                float relativeY = Y - (depthHeight / 2f);

                float actualZ = ((0 - depthData[index]) / 4);
                // Scaling by actualZ / surfaceDistance projects the offset to the point's depth.
                // With offset 100, depth 2000 (actualZ -500) and surfaceDistance 365, actualX is
                // about -137; the sign follows the negative z.
                float actualX = relativeX * (actualZ / surfaceDistance);
                float actualY = relativeY * (actualZ / surfaceDistance);

                if (RegHelper.PointInBox(new Vector3(actualX, actualY, actualZ), min, max))
                {
                    RegClusterList.Assign(new Vector3(actualX, actualY, actualZ), clusterRange, clusterMaxGap);
                }
            }
        }
    }

    /// <summary>
    /// With raw set, pixel coordinates and unscaled depth are kept. Otherwise x and y are flipped
    /// against the frame size and depth is negated and divided by 4. One point is emitted for every
    /// pixel.
    /// </summary>
    public static PM.DataPoints DepthMapToDataPoints(ushort[] depthData, int depthWidth, int depthHeight,
        bool raw = false)
    {
        int size = depthData.Length;
        int dims = 4;

        float[][] temp = new float[dims][];

        for (int d = 0; d < dims; d++)
        {
            temp[d] = new float[size];
        }

        for (int Y = 0; Y < depthHeight; Y++)
        {
            for (int X = 0; X < depthWidth; X++)
            {
                int index = X + (Y * depthWidth);

                if (raw)
                {
                    temp[0][index] = X;
                    temp[1][index] = Y;
                    temp[2][index] = depthData[index];
                    temp[3][index] = 1;                 // padding
                }
                else
                {
                    temp[0][index] = 0 - X + depthWidth;
                    temp[1][index] = 0 - Y + depthHeight;
                    // Integer division, as in DepthMapToClusterList: a depth of 1001 gives -250.
                    temp[2][index] = (0 - depthData[index]) / 4;
                    temp[3][index] = 1;
                }
            }
        }

        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matX = PM.mapArrayToMatrix(temp[0], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matY = PM.mapArrayToMatrix(temp[1], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matZ = PM.mapArrayToMatrix(temp[2], 1, size);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matOne = PM.mapArrayToMatrix(temp[3], 1, size);

        PM.DataPoints Data = new PM.DataPoints();
        Data.addFeature("x", matX);
        Data.addFeature("y", matY);
        Data.addFeature("z", matZ);
        Data.addFeature("pad", matOne);

        return Data;
    }

    public static PM.DataPoints DepthMapToIpp(ushort[] depthData, int depthWidth, int depthHeight,
        float surfaceDistance, Vector3 min, Vector3 max)
    {
        // Lists are used because the number of points inside the box is known only after
        // filtering.
        List<float> x_vals = new List<float>();
        List<float> y_vals = new List<float>();
        List<float> z_vals = new List<float>();
        List<float> p_vals = new List<float>();

        for (int Y = 0; Y < depthHeight; Y++)
        {
            for (int X = 0; X < depthWidth; X++)
            {
                int index = (X + (Y * depthWidth));

                float relativeX = X - (depthWidth / 2f);
                float relativeY = Y - (depthHeight / 2f);

                float actualZ = ((0 - depthData[index]) / 4);
                float actualX = relativeX * (actualZ / surfaceDistance);
                float actualY = relativeY * (actualZ / surfaceDistance);

                Vector3 xyz = new Vector3(actualX, actualY, actualZ);

                if (RegHelper.PointInBox(xyz, min, max))
                {
                    x_vals.Add(actualX);
                    y_vals.Add(actualY);
                    z_vals.Add(actualZ);
                    p_vals.Add(1);
                }
            }
        }

        // When enabled, the box corners min and max are appended as two extra points, so the cloud
        // always spans the full box.
        if (addBoundaryPoints)
        {
            x_vals.Add(min.x);
            y_vals.Add(min.y);
            z_vals.Add(min.z);
            p_vals.Add(1);

            x_vals.Add(max.x);
            y_vals.Add(max.y);
            z_vals.Add(max.z);
            p_vals.Add(1);
        }

        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matX = PM.mapArrayToMatrix(x_vals.ToArray(), 1, x_vals.Count);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matY = PM.mapArrayToMatrix(y_vals.ToArray(), 1, y_vals.Count);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matZ = PM.mapArrayToMatrix(z_vals.ToArray(), 1, z_vals.Count);
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matOne = PM.mapArrayToMatrix(p_vals.ToArray(), 1, p_vals.Count);

        PM.DataPoints Data = new PM.DataPoints();
        Data.addFeature("x", matX);
        Data.addFeature("y", matY);
        Data.addFeature("z", matZ);
        Data.addFeature("pad", matOne);

        return Data;
    }

    /// <summary>
    /// Fetches the default sensor without keeping or opening it.
    /// </summary>
    public static void Ping()
    {
        Windows.Kinect.KinectSensor sensor = Windows.Kinect.KinectSensor.GetDefault();
    }
}
