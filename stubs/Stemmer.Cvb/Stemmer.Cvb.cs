// A small replacement for Common Vision Blox's .NET types (Stemmer.Cvb), which no registry here serves:
// only the members that CVBZividLib calls, written from its calls, doing the real work.
using System;
using System.Runtime.InteropServices;

namespace Stemmer.Cvb
{
    /// <summary>An image of 8-bit planes, width by height pixels, zeroed.</summary>
    public class Image
    {
        public Image(int width, int height, int numPlanes)
        {
            Planes = new ImagePlane[numPlanes];
            for (int n = 0; n < numPlanes; n++)
            {
                Planes[n] = new ImagePlane(width, height);
            }
        }

        public ImagePlane[] Planes { get; }
    }

    public class ImagePlane
    {
        private readonly byte[] pixels;
        private readonly int width;

        internal ImagePlane(int width, int height)
        {
            this.width = width;
            pixels = new byte[width * height];
        }

        /// <summary>Access to this plane's pixels; they are 8 bit, so T is byte.</summary>
        public LinearAccessData<T> GetLinearAccess<T>()
        {
            return new LinearAccessData<T>((T[])(object)pixels, width);
        }
    }

    public class LinearAccessData<T>
    {
        private readonly T[] pixels;
        private readonly int width;

        internal LinearAccessData(T[] pixels, int width)
        {
            this.pixels = pixels;
            this.width = width;
        }

        /// <summary>The pixel at column x, row y.</summary>
        public T this[int x, int y]
        {
            get { return pixels[y * width + x]; }
            set { pixels[y * width + x] = value; }
        }
    }

    public struct Point3Dcf
    {
        public Point3Dcf(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct ValueRange<T>
    {
        public ValueRange(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }
        public T Max { get; }
    }

    public struct Cuboid
    {
        public Cuboid(ValueRange<double> x, ValueRange<double> y, ValueRange<double> z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public ValueRange<double> X { get; }
        public ValueRange<double> Y { get; }
        public ValueRange<double> Z { get; }
    }

    /// <summary>One component of the points: the address of point 0's and the bytes from one point to the next.</summary>
    public class PointComponent
    {
        internal PointComponent(IntPtr basePtr, IntPtr increment)
        {
            BasePtr = basePtr;
            Increment = increment;
        }

        public IntPtr BasePtr { get; }
        public IntPtr Increment { get; }
    }

    public class PointComponents
    {
        internal PointComponents(PointComponent x, PointComponent y, PointComponent z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public PointComponent X { get; }
        public PointComponent Y { get; }
        public PointComponent Z { get; }
    }

    /// <summary>Points of float x, y, z, zeroed, in pinned memory that stays valid while the cloud lives.</summary>
    public class PointCloud
    {
        private const int PointSize = 3 * sizeof(float);
        private readonly float[] xyz;

        internal PointCloud(int numPoints)
        {
            xyz = GC.AllocateArray<float>(3 * numPoints, pinned: true);
            IntPtr basePtr = Marshal.UnsafeAddrOfPinnedArrayElement(xyz, 0);
            PointComponents = new PointComponents(
                new PointComponent(basePtr, PointSize),
                new PointComponent(basePtr + sizeof(float), PointSize),
                new PointComponent(basePtr + 2 * sizeof(float), PointSize));
        }

        public long NumPoints => xyz.Length / 3;

        public PointComponents PointComponents { get; }

        /// <summary>A new cloud of the points whose x, y and z each lie within the cuboid, bounds included.</summary>
        public PointCloud Crop(Cuboid cuboid)
        {
            int kept = 0;
            float[] inside = new float[xyz.Length];
            for (int p = 0; p < xyz.Length; p += 3)
            {
                if (Within(xyz[p], cuboid.X) && Within(xyz[p + 1], cuboid.Y) && Within(xyz[p + 2], cuboid.Z))
                {
                    Array.Copy(xyz, p, inside, 3 * kept++, 3);
                }
            }
            PointCloud cropped = new SparsePointCloud(kept);
            Array.Copy(inside, cropped.xyz, 3 * kept);
            return cropped;
        }

        private static bool Within(float value, ValueRange<double> range)
        {
            return value >= range.Min && value <= range.Max;
        }
    }

    public class SparsePointCloud : PointCloud
    {
        public SparsePointCloud(int numPoints) : base(numPoints)
        {
        }
    }
}
