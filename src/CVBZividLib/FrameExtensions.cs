/*
 * Converts a Zivid camera frame into Common Vision Blox objects: a point cloud, a three-plane
 * color image and a one-plane image built from the fourth array channel. Every path first copies
 * the frame's device cloud to the CPU as a rows × cols × channel float array, via ToZividArray or
 * ZividPointcloud2ZividArray. Channels 0–2 feed the point coordinates, channel 3 the depth image,
 * and channels 4–6 the red, green and blue planes. Point clouds are built by writing non-NaN
 * coordinates straight into a SparsePointCloud's component buffers through raw pointers, then
 * passed through CropNullpoints, which keeps only points inside a fixed cuboid. The combined
 * methods read the array once and pack their results into CVBZividObject.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Stemmer.Cvb;

namespace CVBZividLib
{
    public static class FrameExtensions
    {
        /// <summary>
        /// Result holder for the combined conversions. A member the chosen method does not produce
        /// is left null, so callers must check colorImage and depthImage before use.
        /// </summary>
        public struct CVBZividObject
        {
            public PointCloud pointCloud { get; set; }
            public Image colorImage { get; set; }
            public Image depthImage { get; set; }
            public CVBZividObject(PointCloud pointCloud1, Image colorImage1, Image depthImage1)
            {
                pointCloud = pointCloud1;
                colorImage = colorImage1;
                depthImage = depthImage1;
            }
        }

        /// <summary>
        /// Builds the array first and then converts it, so the frame's data is copied to the CPU
        /// exactly once for this call.
        /// </summary>
        public static PointCloud ToCVBPointCloud(this Zivid.NET.Frame zividFrame)
        {
        if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            PointCloud cvbPointCloud = ZividArray2CVBPointcloud(zividArray);


            return cvbPointCloud;
        }

        public static float[,,] ToZividArray(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }
            // CopyToCPU moves the device-side cloud into host memory. ToArray then gives a float
            // array indexed [row, column, channel].
            Zivid.NET.PointCloud deviceCloud = zividFrame.DeviceCloud.CopyToCPU();
            float[,,] zividArray =  deviceCloud.ToArray();

            return zividArray;
        }

        /// <summary>
        /// Reads only channels 4, 5 and 6 of the array, one per plane. Each float is cast to byte,
        /// which truncates toward zero for values from 0 to 255, for example 200.7 becomes 200.
        /// </summary>
        public static Image GetCVBcolorImage(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }
            // Convert.ToInt32 throws OverflowException if a dimension does not fit in an int,
            // rather than wrapping.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            var cvbColorImage = new Image(rows, cols, 3);

            var accessR = cvbColorImage.Planes[0].GetLinearAccess<byte>();
            var accessG = cvbColorImage.Planes[1].GetLinearAccess<byte>();
            var accessB = cvbColorImage.Planes[2].GetLinearAccess<byte>();

            // The nested Parallel.For calls cover every (x, y) pair exactly once. Each iteration
            // writes only its own pixel, so no two iterations write the same element.
            Parallel.For(0, cols, y =>
            {
                Parallel.For(0, rows, x =>
                {
                    accessR[x, y] = (byte)zividArray[x, y, 4];
                    accessG[x, y] = (byte)zividArray[x, y, 5];
                    accessB[x, y] = (byte)zividArray[x, y, 6];
                });
            });

            return cvbColorImage;
        }

        /// <summary>
        /// Same traversal as GetCVBcolorImage, but fills a single plane from channel 3 of the
        /// array.
        /// </summary>
        public static Image GetCVBdepthImage(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");

            }
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            var cvbDepthImage = new Image(rows, cols, 1);

            var accessI = cvbDepthImage.Planes[0].GetLinearAccess<byte>();

            Parallel.For(0, cols, y =>
            {
                Parallel.For(0, rows, x =>
                {
                    accessI[x, y] = (byte)zividArray[x, y, 3];
                });
            });

            return cvbDepthImage;
        }


        /// <summary>
        /// Produces the cropped point cloud and the channel-3 image from a single array copy. The
        /// colorImage slot of the result is null.
        /// </summary>
        public static unsafe CVBZividObject GetCVBdepthImageAndCVBPointcloud(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");

            }
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            int nANs = 0;

            // The cloud is sized for one slot per grid cell, rows * cols in total, so a pixel's
            // flat index can address its slot directly.
            var creator = new SparsePointCloud(rows * cols);
            // Increment is the byte stride between consecutive values of one component. Offsets
            // are therefore computed in bytes through byte pointers and only then reinterpreted as
            // float*.
            var xInc = creator.PointComponents.X.Increment.ToInt64();
            var yInc = creator.PointComponents.Y.Increment.ToInt64();
            var zInc = creator.PointComponents.Z.Increment.ToInt64();

            Image cvbDepthImage = new Image(rows, cols, 3);

            var accessI = cvbDepthImage.Planes[0].GetLinearAccess<byte>();

            byte* ptrX = (byte*)(creator.PointComponents.X.BasePtr);
            byte* ptrY = (byte*)(creator.PointComponents.Y.BasePtr);
            byte* ptrZ = (byte*)(creator.PointComponents.Z.BasePtr);
            // Rows run one after another, while the columns within a row run in parallel.
            for (int j = 0; j < rows; ++j)
            {
                Parallel.For(0, cols, i =>
                {
                    // A NaN in the X channel marks a pixel without a measurement. Its cloud slot
                    // and image pixel are never written, and those slots are left for
                    // CropNullpoints to filter.
                    if (Double.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        *(float*)(ptrX + (j * cols + i) * xInc) = zividArray[j, i, 0];
                        *(float*)(ptrY + (j * cols + i) * yInc) = zividArray[j, i, 1];
                        *(float*)(ptrZ + (j * cols + i) * zInc) = zividArray[j, i, 2];
                        // Flat index example: with cols = 1920, j = 2 and i = 5, the slot is
                        // 2*1920+5 = 3845, so X is written at byte offset 3845 * xInc from ptrX.
                        accessI[j, i] = (byte)zividArray[j, i, 3];

                    }

                });
            }

            // Cropping turns the fixed-size grid into a cloud holding only points that fall inside
            // the crop cuboid.
            PointCloud cvbPointcloud = CropNullpoints(creator, rows, cols);
            CVBZividObject zividObject = new CVBZividObject(cvbPointcloud, null, cvbDepthImage);
            return zividObject;
        }



        /// <summary>
        /// Fills the point cloud, the color image and the channel-3 image in one pass over the
        /// array, so all three come from the same frame copy.
        /// </summary>
        public static unsafe CVBZividObject GetCVBcolorImageAndCVBPointcloudAndCVBdepthImage(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");

            }
            // Unlike the sibling methods, these plain casts do not use Convert.ToInt32.
            int rows = (int)zividFrame.DeviceCloud.Rows;
            int cols = (int)zividFrame.DeviceCloud.Cols;
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            int nANs = 0;

            var creator = new SparsePointCloud(rows * cols);
            var xInc = creator.PointComponents.X.Increment.ToInt64();
            var yInc = creator.PointComponents.Y.Increment.ToInt64();
            var zInc = creator.PointComponents.Z.Increment.ToInt64();

            // The color image and the depth image share the same rows × cols size, so one [j, i]
            // index addresses matching pixels in both.
            Image cvbColorImage = new Image(rows, cols, 3);

            Image cvbDepthImage = new Image(rows, cols, 1);

            var accessR = cvbColorImage.Planes[0].GetLinearAccess<byte>();
            var accessG = cvbColorImage.Planes[1].GetLinearAccess<byte>();
            var accessB = cvbColorImage.Planes[2].GetLinearAccess<byte>();
            var accessI = cvbDepthImage.Planes[0].GetLinearAccess<byte>();


            byte* ptrX = (byte*)(creator.PointComponents.X.BasePtr);
            byte* ptrY = (byte*)(creator.PointComponents.Y.BasePtr);
            byte* ptrZ = (byte*)(creator.PointComponents.Z.BasePtr);
            for (int j = 0; j < rows; ++j)
            {
                Parallel.For(0, cols, i =>
                {
                    if (Double.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        *(float*)(ptrX + (j * cols + i) * xInc) = zividArray[j, i, 0];
                        *(float*)(ptrY + (j * cols + i) * yInc) = zividArray[j, i, 1];
                        *(float*)(ptrZ + (j * cols + i) * zInc) = zividArray[j, i, 2];
                        
                        // Pixels are written only on the non-NaN branch. NaN pixels are skipped in
                        // both images as well as in the cloud.
                        accessI[j, i] = (byte)zividArray[j, i, 3];
                        accessR[j, i] = (byte)zividArray[j, i, 4];
                        accessG[j, i] = (byte)zividArray[j, i, 5];
                        accessB[j, i] = (byte)zividArray[j, i, 6];

                    }

                });
            }

            PointCloud cvbPointcloud = CropNullpoints(creator, rows, cols);
            // All three slots are filled here.
            CVBZividObject zividObject = new CVBZividObject(cvbPointcloud, cvbColorImage, cvbDepthImage);
            return zividObject;
        }



        /// <summary>
        /// Same single pass, but without the channel-3 image. The depthImage slot of the result is
        /// null.
        /// </summary>
        public static unsafe CVBZividObject GetCVBcolorImageAndCVBPointcloud(this Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");

            }
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = FrameExtensions.ZividPointcloud2ZividArray(zividFrame);
            int nANs = 0;

            var creator = new SparsePointCloud(rows * cols);
            var xInc = creator.PointComponents.X.Increment.ToInt64();
            var yInc = creator.PointComponents.Y.Increment.ToInt64();
            var zInc = creator.PointComponents.Z.Increment.ToInt64();

            Image cvbColorImage = new Image(rows, cols, 3);


            var accessR = cvbColorImage.Planes[0].GetLinearAccess<byte>();
            var accessG = cvbColorImage.Planes[1].GetLinearAccess<byte>();
            var accessB = cvbColorImage.Planes[2].GetLinearAccess<byte>();


            byte* ptrX = (byte*)(creator.PointComponents.X.BasePtr);
            byte* ptrY = (byte*)(creator.PointComponents.Y.BasePtr);
            byte* ptrZ = (byte*)(creator.PointComponents.Z.BasePtr);
            for (int j = 0; j < rows; ++j)
            {
                Parallel.For(0, cols, i =>
                {
                    if (Double.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        *(float*)(ptrX + (j * cols + i) * xInc) = zividArray[j, i, 0];
                        *(float*)(ptrY + (j * cols + i) * yInc) = zividArray[j, i, 1];
                        *(float*)(ptrZ + (j * cols + i) * zInc) = zividArray[j, i, 2];

                        // Channels 4–6 map to planes 0–2 in that order, so the planes are red,
                        // green and blue.
                        accessR[j, i] = (byte)zividArray[j, i, 4];
                        accessG[j, i] = (byte)zividArray[j, i, 5];
                        accessB[j, i] = (byte)zividArray[j, i, 6];

                    }

                });
            }

            PointCloud cvbPointcloud = CropNullpoints(creator, rows, cols);
            CVBZividObject zividObject = new CVBZividObject(cvbPointcloud, cvbColorImage, null);
            return zividObject;
        }

        /// <summary>
        /// Performs no null check of its own. The public extension methods check for null before
        /// calling it.
        /// </summary>
        public static float[,,] ZividPointcloud2ZividArray(Zivid.NET.Frame zividFrame)
        {
            Zivid.NET.PointCloud deviceCloud = zividFrame.DeviceCloud.CopyToCPU();
            float[,,] zividArray = deviceCloud.ToArray();
            return zividArray;
        }



        /// <summary>
        /// Takes the grid size from the array's first two dimensions rather than from a frame. Any
        /// [rows, cols, ≥3] float array can therefore be converted.
        /// </summary>
        public static unsafe PointCloud ZividArray2CVBPointcloud(float[,,] zividArray)
        {
            int rows = zividArray.GetLength(0);
            int cols = zividArray.GetLength(1);
            int nANs = 0;

            var creator = new SparsePointCloud(rows * cols);
            var xInc = creator.PointComponents.X.Increment.ToInt64();
            var yInc = creator.PointComponents.Y.Increment.ToInt64();
            var zInc = creator.PointComponents.Z.Increment.ToInt64();

            byte* ptrX = (byte*)(creator.PointComponents.X.BasePtr);
            byte* ptrY = (byte*)(creator.PointComponents.Y.BasePtr);
            byte* ptrZ = (byte*)(creator.PointComponents.Z.BasePtr);
            for (int j = 0; j < rows; ++j)
            {
                Parallel.For(0, cols, i =>
                {
                    // Only channel 0 is tested for NaN. If X holds a number, Y and Z are copied as
                    // they are.
                    if (Double.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        *(float*)(ptrX + (j * cols + i) * xInc) = zividArray[j, i, 0];
                        *(float*)(ptrY + (j * cols + i) * yInc) = zividArray[j, i, 1];
                        *(float*)(ptrZ + (j * cols + i) * zInc) = zividArray[j, i, 2];

                    }

                });
            }

            // Without this step the result would still hold all rows * cols slots, including the
            // ones skipped above.
            PointCloud cvbPointcloud = CropNullpoints(creator, rows, cols);

            return cvbPointcloud;
        }

        /// <summary>Removes NaN-points from the pointcloud</summary>
        public static PointCloud CropNullpoints(SparsePointCloud sparsePointcloudWithNulls, int rows, int cols)
        {
            // The ranges use integer division, so rows = 1200 gives -600 to 600, and rows = 1201
            // gives the same range.
            ValueRange<double> rowRange = new ValueRange<double>(-1* (rows / 2), (rows / 2));
            ValueRange<double> colRange = new ValueRange<double>(-1 * (cols / 2), (cols / 2));
            // The third range starts just above zero and ends at 10000. Any point whose third
            // coordinate falls outside that interval is dropped, along with any point outside the
            // first two ranges.
            ValueRange<double> depthRange = new ValueRange<double>(1e-6, 10000);
            Cuboid cropArea = new Cuboid(rowRange, colRange, depthRange);
            // Crop returns a new cloud. The sparse input is not changed by this method.
            var goodPointcloud = sparsePointcloudWithNulls.Crop(cropArea);
            

            return goodPointcloud;
        }


    }
}
