// A stand-in for the Zivid camera SDK (Zivid.NET), which no registry here serves and which drives a device:
// a Frame is made from the float[rows, cols, 7] array that a capture returns (X, Y, Z in mm, NaN where the
// camera saw nothing; channel 3 the value of the depth image; channels 4, 5, 6 red, green, blue).
// Only the members that CVBZividLib calls, and the constructor with which the example and the tests play the camera.
namespace Zivid.NET
{
    public class Frame
    {
        public Frame(float[,,] pointCloudArray)
        {
            DeviceCloud = new PointCloud(pointCloudArray);
        }

        public PointCloud DeviceCloud { get; }
    }

    public class PointCloud
    {
        private readonly float[,,] array;

        public PointCloud(float[,,] array)
        {
            this.array = array;
        }

        public long Rows => array.GetLength(0);

        public long Cols => array.GetLength(1);

        public PointCloud CopyToCPU() => new PointCloud(array);

        public float[,,] ToArray() => (float[,,])array.Clone();
    }
}
