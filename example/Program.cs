/*
 * Fills a 4 by 3 frame array the way a capture lays it out, blanks one point with NaN, and wraps
 * it in a Frame. The same frame then goes through the library's conversion class and through its
 * Frame extension methods. Print writes each resulting point cloud point by point, plus the colour
 * and depth bytes of one pixel, so the two outputs can be compared side by side.
 */
using System;
using CVBZividLib;
using Stemmer.Cvb;

namespace Example
{
    /// <summary>
    /// Converts a small frame, as a capture returns it, with both entry points of the library and prints what comes out.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // 4 rows x 3 columns; X, Y, Z in mm, channel 3 depth, channels 4, 5, 6 red, green, blue
            int rows = 4;
            int cols = 3;
            float[,,] zividArray = new float[rows, cols, 7];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // x runs from -1.5 to 1.5 down the rows, y from -1 to 1 across the columns,
                    // and z from 500 to 532; for example, row 3, column 2 gives z = 500 + 30 + 2 =
                    // 532.
                    zividArray[row, col, 0] = row - 1.5f;
                    zividArray[row, col, 1] = col - 1;
                    zividArray[row, col, 2] = 500 + 10 * row + col;
                    // Depth is 100 plus the row-major slot, so row 3, column 2 gives 100 + 9 + 2 =
                    // 111, while red stays 200 everywhere.
                    zividArray[row, col, 3] = 100 + row * cols + col;
                    zividArray[row, col, 4] = 200;
                    zividArray[row, col, 5] = 20 * row;
                    zividArray[row, col, 6] = 50 * col;
                }
            }
            // the camera saw nothing here
            zividArray[2, 1, 0] = zividArray[2, 1, 1] = zividArray[2, 1, 2] = float.NaN;

            Zivid.NET.Frame frame = new Zivid.NET.Frame(zividArray);

            CVBZividConversionClass.CVBZividObject inMetres = CVBZividConversionClass.GetCVBImageAndCVBPointcloudAnddepthImageFromZividFrame(frame);
            Print("CVBZividConversionClass (m)", inMetres.pointCloud, inMetres.colorImage, inMetres.depthImage);

            FrameExtensions.CVBZividObject inMillimetres = frame.GetCVBcolorImageAndCVBPointcloudAndCVBdepthImage();
            Print("FrameExtensions (mm)", inMillimetres.pointCloud, inMillimetres.colorImage, inMillimetres.depthImage);
        }

        private static unsafe void Print(string title, PointCloud pointCloud, Image colorImage, Image depthImage)
        {
            Console.WriteLine($"{title}: {pointCloud.NumPoints} points");
            byte* ptrX = (byte*)pointCloud.PointComponents.X.BasePtr;
            byte* ptrY = (byte*)pointCloud.PointComponents.Y.BasePtr;
            byte* ptrZ = (byte*)pointCloud.PointComponents.Z.BasePtr;
            // X, Y and Z are interleaved per point, so X's increment serves for all three
            // components.
            long inc = pointCloud.PointComponents.X.Increment.ToInt64();
            for (long n = 0; n < pointCloud.NumPoints; n++)
            {
                Console.WriteLine($"  ({*(float*)(ptrX + n * inc)}, {*(float*)(ptrY + n * inc)}, {*(float*)(ptrZ + n * inc)})");
            }

            // A fixed pixel index, read from every plane of both images.
            int row = 3;
            int col = 2;
            byte r = colorImage.Planes[0].GetLinearAccess<byte>()[row, col];
            byte g = colorImage.Planes[1].GetLinearAccess<byte>()[row, col];
            byte b = colorImage.Planes[2].GetLinearAccess<byte>()[row, col];
            byte depth = depthImage.Planes[0].GetLinearAccess<byte>()[row, col];
            Console.WriteLine($"  pixel [{row}, {col}]: R {r}, G {g}, B {b}, depth {depth}");
        }
    }
}
