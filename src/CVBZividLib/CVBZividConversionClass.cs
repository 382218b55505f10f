/*
 * Converts a Zivid camera frame into Common Vision Blox objects: a point cloud, a three-plane
 * color image, a one-plane image filled from channel 3, or a combination of these. Each entry
 * point copies the frame's device cloud to the CPU as a float[rows, cols, channels] array through
 * ZividPointcloud2ZividArray. Channels 0–2 hold X, Y and Z, channel 3 feeds the depth image, and
 * channels 4–6 feed R, G and B. Point-cloud paths write X/Y/Z through raw pointers into a
 * SparsePointCloud sized rows*cols and skip NaN points. They then pass the result through
 * CropNullpoints, so the returned cloud is the cropped one and not the sparse buffer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Stemmer.Cvb;
using System.Runtime;

namespace CVBZividLib
{
    /// <summary>
    /// Static helpers only; no instance state is kept, so each call builds its own array, point
    /// cloud and images from the frame it is given.
    /// </summary>
    public class CVBZividConversionClass
    {
        /// <summary>
        /// Bundles the outputs of the combined conversion methods; any member a method does not
        /// produce is set to null, so callers must check before use.
        /// </summary>
        public struct CVBZividObject
        {
            public PointCloud pointCloud { get; set; }
            public Image colorImage { get; set; }
            public Image depthImage { get; set; }


            /// <summary>
            /// Assigns the three members as given, with no copying or validation; null is accepted
            /// for any of them.
            /// </summary>
            public CVBZividObject(PointCloud pointCloud1, Image colorImage1, Image depthImage1)
            {
                pointCloud = pointCloud1;
                colorImage = colorImage1;
                depthImage = depthImage1;
            }
        }
        
        /// <summary>
        /// Converts a Zivid Frame to a CVB SparsePointCloud
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public static PointCloud ZividFrame2CVBPointcloud(Zivid.NET.Frame zividFrame)
        {
            // Validates, converts the frame to a float array and then to a cropped CVB point cloud
            // via ZividArray2CVBPointcloud.
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);
            PointCloud outputPointCloud = ZividArray2CVBPointcloud(zividArray);
            return outputPointCloud;
        }

        /// <summary>
        /// The GPU-to-CPU copy happens on every call, so methods that need several outputs call
        /// this once and reuse the array instead of calling it per output.
        /// </summary>
        public static float[,,] ZividPointcloud2ZividArray(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // DeviceCloud lives on the device; CopyToCPU makes host memory available before the
            // values can be read into a managed array.
            Zivid.NET.PointCloud zividCPUpc = zividFrame.DeviceCloud.CopyToCPU();
            // Dimension 0 is the row, dimension 1 the column, dimension 2 the per-point channel
            // indexed by the rest of this class.
            float[,,] zividArray = zividCPUpc.ToArray();
            return zividArray;
        }

        /// <summary>
        /// Builds a flat managed array of points in row-major order; entries for NaN points are
        /// never assigned and keep the array's default value.
        /// </summary>
        public static Point3Dcf[] ZividArray2CVBPoints(float[,,] zividArray)
        {
            if (zividArray == null)
            {
                throw new ArgumentNullException("zividArray");
            }

            // Row and column counts come from the array itself, so any array with at least three
            // channels in dimension 2 works, not only one taken from a frame.
            int rows = zividArray.GetLength(0);
            int cols = zividArray.GetLength(1);
            // One slot per pixel, so the result length is always rows*cols regardless of how many
            // points are NaN.
            Point3Dcf[] points = new Point3Dcf[rows * cols];
            int nANs = 0;

            for (int j = 0; j < rows; j++)
            {
               // Rows run one after another and only the columns of a row run in parallel; each
               // iteration writes a different slot, so points never overwrite each other.
               Parallel.For(0, cols, i =>
                {
                    if (float.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {                        
                        Point3Dcf p = new Point3Dcf(zividArray[j, i, 0], zividArray[j, i, 1], zividArray[j, i, 2]);

                        // Row-major index: with cols = 1920, the pixel at row 2, column 5 lands at
                        // 5 + 2*1920 = 3845.
                        points[i + (j * cols)] = p;
                    }
                });
            }

            return points;
        }


        /// <summary>
        /// Same flat layout as ZividArray2CVBPoints but written straight into the
        /// SparsePointCloud's memory, then cropped; the pointers stay valid only while outputCVBPC
        /// is alive, which holds until CropNullpoints returns.
        /// </summary>
        public unsafe static PointCloud ZividArray2CVBPointcloud(float[,,] zividArray)
        {
            if (zividArray == null)
            {
                throw new ArgumentNullException("zividArray");
            }

            int rows = zividArray.GetLength(0);
            int cols = zividArray.GetLength(1);
            // Allocates room for every pixel, including ones that will be skipped as NaN; those
            // are removed later by the crop.
            SparsePointCloud outputCVBPC = new SparsePointCloud(rows * cols);
            PointCloud outputPC;

            // Increment is the byte distance between consecutive values of one component, so the
            // code does not assume X, Y and Z are packed or share a stride.
            long xInc = outputCVBPC.PointComponents.X.Increment.ToInt64(); 
            long yInc = outputCVBPC.PointComponents.Y.Increment.ToInt64(); 
            long zInc = outputCVBPC.PointComponents.Z.Increment.ToInt64(); 

            int nANs = 0;

            // create low level pointers to speed up
            byte* ptrX = (byte*)outputCVBPC.PointComponents.X.BasePtr;
            // Base pointers are cast to byte* so that the byte increments above can be added
            // directly before casting the address to float*.
            byte* ptrY = (byte*)outputCVBPC.PointComponents.Y.BasePtr;
            byte* ptrZ = (byte*)outputCVBPC.PointComponents.Z.BasePtr;

            // Only the inner column loop is parallel, matching the per-row traversal of the other
            // conversion methods.
            for (int j = 0; j < rows; j++)
            {
                Parallel.For(0, cols, i =>
                {
                    if (float.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        // Byte offset is increment * (i + j*cols): with xInc = 16, cols = 1920,
                        // row 1, column 3 this is 16 * 1923 = 30768 bytes from ptrX.
                        float* px = (float*)(ptrX + xInc * i + (j * cols) * xInc);
                        float* py = (float*)(ptrY + yInc * i + (j * cols) * yInc);
                        float* pz = (float*)(ptrZ + zInc * i + (j * cols) * zInc);

                        // crop coordinates 
                        float xcoord = zividArray[j, i, 0];
                        if (xcoord > (cols / 2) || xcoord < (-1 * (cols / 2)))
                        {
                            xcoord = 0;
                        }
                        float ycoord = zividArray[j, i, 1];
                        if (ycoord > (rows / 2) || ycoord < (-1 * (rows / 2)))
                        {
                            ycoord = 0;
                        }
                        float zcoord = zividArray[j, i, 2];
                        if (zcoord > 10000 || zcoord < 0)
                        {
                            zcoord = 0;
                        }

                        // convert mm to m
                        *px = zividArray[j, i, 0] / 1000;
                        *py = zividArray[j, i, 1] / 1000;
                        *pz = zividArray[j, i, 2] / 1000;
                    }
                });
            }


            // The sparse cloud still contains the slots skipped for NaN; cropping to a Z range
            // starting just above zero returns a cloud containing only points inside the cuboid.
            outputPC = CropNullpoints(outputCVBPC, rows, cols);
            
            

            return outputPC;
        }


        /// <summary>
        /// Returns CVB.Image with color channels (RGB)
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public static Image GetCVBcolorImageFromZividFrame(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // Rows and Cols are read from the frame only to size the image; the pixel values come
            // from the CPU array fetched on the next line.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);

            // The image gets three planes, and planes 0, 1 and 2 receive the R, G and B channels
            // of the array.
            Image colorImage = new Image(rows, cols, 3);
            LinearAccessData<byte> accessR = colorImage.Planes[0].GetLinearAccess<byte>();
            LinearAccessData<byte> accessG = colorImage.Planes[1].GetLinearAccess<byte>();
            LinearAccessData<byte> accessB = colorImage.Planes[2].GetLinearAccess<byte>();
       
            // Both loop levels are parallel; every (x, y) pair writes a distinct pixel in each
            // plane, so the order of iterations does not affect the result.
            Parallel.For(0, (cols), y =>
            {
                Parallel.For(0, (rows), x =>
                {

                    // The float channel is cast to byte, so a value such as 200.0 becomes 200;
                    // values are taken as they are, without scaling.
                    accessR[x, y] = (byte)zividArray[x, y, 4];
                    accessG[x, y] = (byte)zividArray[x, y, 5];
                    accessB[x, y] = (byte)zividArray[x, y, 6];
                });
            });

            return colorImage;
        }

        /// <summary>
        /// Returns CVBZividObject
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public unsafe static CVBZividObject GetCVBImageAndCVBPointcloudFromZividFrame(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // Everything below reads one shared CPU copy, so the color image and the point cloud
            // come from the same capture.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);

            // The color image and the point buffer are filled in the same pass so the frame is
            // traversed only once.
            SparsePointCloud outputCVBPC = new SparsePointCloud(rows * cols);

            long xInc = outputCVBPC.PointComponents.X.Increment.ToInt64();
            long yInc = outputCVBPC.PointComponents.Y.Increment.ToInt64();
            long zInc = outputCVBPC.PointComponents.Z.Increment.ToInt64();

            // Built exactly as in GetCVBcolorImageFromZividFrame, including the channel-to-plane
            // mapping 4→R, 5→G, 6→B.
            Image colorImage = new Image(rows, cols, 3);
            LinearAccessData<byte> accessR = colorImage.Planes[0].GetLinearAccess<byte>();
            LinearAccessData<byte> accessG = colorImage.Planes[1].GetLinearAccess<byte>();
            LinearAccessData<byte> accessB = colorImage.Planes[2].GetLinearAccess<byte>();

            int nANs = 0;

            // create low level pointers to speed up
            byte* ptrX = (byte*)outputCVBPC.PointComponents.X.BasePtr;
            byte* ptrY = (byte*)outputCVBPC.PointComponents.Y.BasePtr;
            byte* ptrZ = (byte*)outputCVBPC.PointComponents.Z.BasePtr;

            for (int j = 0; j < rows; j++)
            {
                Parallel.For(0, cols, i =>
                {
                    // set colors for pixel 
                    accessR[j, i] = (byte)zividArray[j, i, 4];
                    // Colors are written before the NaN check, so pixels without a valid 3D point
                    // still get their color.
                    accessG[j, i] = (byte)zividArray[j, i, 5];
                    accessB[j, i] = (byte)zividArray[j, i, 6];

                    // Only channel 0 is tested; a point whose X is a number is written with all
                    // three coordinates.
                    if (float.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        // Same stride arithmetic as in ZividArray2CVBPointcloud; index i + j*cols
                        // is shared by the image and the point buffer.
                        float* px = (float*)(ptrX + xInc * i + (j * cols) * xInc);
                        float* py = (float*)(ptrY + yInc * i + (j * cols) * yInc);
                        float* pz = (float*)(ptrZ + zInc * i + (j * cols) * zInc);

                        // crop coordinates 
                        float xcoord = zividArray[j, i, 0];
                        if (xcoord > (cols / 2) || xcoord < (-1 * (cols / 2)))
                        {
                            xcoord = 0;
                        }
                        float ycoord = zividArray[j, i, 1];
                        if (ycoord > (rows / 2) || ycoord < (-1 * (rows / 2)))
                        {
                            ycoord = 0;
                        }
                        float zcoord = zividArray[j, i, 2];
                        if (zcoord > 10000 || zcoord < 0)
                        {
                            zcoord = 0;
                        }

                        // convert mm to m
                        *px = zividArray[j, i, 0]/1000;
                        *py = zividArray[j, i, 1]/1000;
                        *pz = zividArray[j, i, 2]/1000;

                    }
                });
            }


            // Crop bounds are derived from rows and cols, so the same frame size always gives the
            // same X and Y limits.
            PointCloud outputPC = CropNullpoints(outputCVBPC,rows,cols);
            // No depth image is built on this path, so DepthImage is null in the result.
            CVBZividObject outputCVBZivid = new CVBZividObject(outputPC, colorImage, null);

            return outputCVBZivid;
        }

        /// <summary>
        /// Returns CVB.Image with a single depth channel
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public static Image GetCVBdepthImageFromZividFrame(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // The depth image uses the same rows and cols sizing as the color image.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);

            // One plane only, filled from channel 3 of the array.
            Image depthImage = new Image(rows, cols, 1);
            LinearAccessData<byte> accessI = depthImage.Planes[0].GetLinearAccess<byte>();

            // Parallel over both dimensions like the color conversion; each pixel is written once.
            Parallel.For(0, (cols), y =>
            {
                Parallel.For(0, (rows), x =>
                {
                    // The float is cast straight to byte with no scaling, so a value of 123.7 is
                    // stored as 123.
                    accessI[x, y] = (byte)zividArray[x, y, 3];
                });
            });

            return depthImage;
        }


        /// <summary>
        /// Returns CVBZividObject
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public unsafe static CVBZividObject GetCVBImageAndCVBPointcloudAnddepthImageFromZividFrame(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // A single CPU copy feeds all three outputs, keeping the color, depth and point data
            // in step.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);

            SparsePointCloud outputCVBPC = new SparsePointCloud(rows * cols);

            long xInc = outputCVBPC.PointComponents.X.Increment.ToInt64();
            long yInc = outputCVBPC.PointComponents.Y.Increment.ToInt64();
            long zInc = outputCVBPC.PointComponents.Z.Increment.ToInt64();

            Image colorImage = new Image(rows, cols, 3);
            LinearAccessData<byte> accessR = colorImage.Planes[0].GetLinearAccess<byte>();
            LinearAccessData<byte> accessG = colorImage.Planes[1].GetLinearAccess<byte>();
            LinearAccessData<byte> accessB = colorImage.Planes[2].GetLinearAccess<byte>();

            // Separate single-plane image written in the same loop as the color planes.
            Image depthImage = new Image(rows, cols, 1);
            LinearAccessData<byte> accessD = depthImage.Planes[0].GetLinearAccess<byte>();

            int nANs = 0;

            // create low level pointers to speed up
            byte* ptrX = (byte*)outputCVBPC.PointComponents.X.BasePtr;
            byte* ptrY = (byte*)outputCVBPC.PointComponents.Y.BasePtr;
            byte* ptrZ = (byte*)outputCVBPC.PointComponents.Z.BasePtr;

            for (int j = 0; j < rows; j++)
            {
                Parallel.For(0, cols, i =>
                {
                    // set colors for pixel 
                    accessR[j, i] = (byte)zividArray[j, i, 4];
                    accessG[j, i] = (byte)zividArray[j, i, 5];
                    accessB[j, i] = (byte)zividArray[j, i, 6];
                    // Depth is written for every pixel, including those whose point is NaN and
                    // left out of the cloud.
                    accessD[j, i] = (byte)zividArray[j, i, 3];

                    if (float.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        float* px = (float*)(ptrX + xInc * i + (j * cols) * xInc);
                        float* py = (float*)(ptrY + yInc * i + (j * cols) * yInc);
                        float* pz = (float*)(ptrZ + zInc * i + (j * cols) * zInc);

                        // crop coordinates 
                        float xcoord = zividArray[j, i, 0];
                        if (xcoord > (cols / 2) || xcoord < (-1 * (cols / 2)))
                        {
                            xcoord = 0;
                        }
                        float ycoord = zividArray[j, i, 1];
                        if (ycoord > (rows / 2) || ycoord < (-1 * (rows / 2)))
                        {
                            ycoord = 0;
                        }
                        float zcoord = zividArray[j, i, 2];
                        if (zcoord > 10000 || zcoord < 0)
                        {
                            zcoord = 0;
                        }

                        // convert mm to m
                        *px = zividArray[j, i, 0] / 1000;
                        *py = zividArray[j, i, 1] / 1000;
                        *pz = zividArray[j, i, 2] / 1000;
                    }
                });
            }


            // The cloud is cropped after the loop finishes, once all parallel writes into the
            // sparse buffer are done.
            PointCloud outputPC = CropNullpoints(outputCVBPC,rows,cols);
            // Fills all three members, the only method here that does so.
            CVBZividObject outputCVBZivid = new CVBZividObject(outputPC, colorImage, depthImage);


            return outputCVBZivid;
        }


        /// <summary>
        /// Returns CVBZividObject
        /// </summary>
        /// <param name="zividFrame"></param>
        /// <returns></returns>
        public unsafe static CVBZividObject GetCVBdepthImageAndCVBPointcloudFromZividFrame(Zivid.NET.Frame zividFrame)
        {
            if (zividFrame == null)
            {
                throw new ArgumentNullException("zividFrame");
            }

            // Same preparation as the other combined methods: size from the frame, values from one
            // CPU array.
            int rows = Convert.ToInt32(zividFrame.DeviceCloud.Rows);
            int cols = Convert.ToInt32(zividFrame.DeviceCloud.Cols);
            float[,,] zividArray = ZividPointcloud2ZividArray(zividFrame);

            SparsePointCloud outputCVBPC = new SparsePointCloud(rows * cols);

            long xInc = outputCVBPC.PointComponents.X.Increment.ToInt64();
            long yInc = outputCVBPC.PointComponents.Y.Increment.ToInt64();
            long zInc = outputCVBPC.PointComponents.Z.Increment.ToInt64();

            // Only plane 0 is written below; the other planes of this image are left as allocated.
            Image depthImage = new Image(rows, cols, 3);
            LinearAccessData<byte> accessI = depthImage.Planes[0].GetLinearAccess<byte>();

            int nANs = 0;

            // create low level pointers to speed up
            byte* ptrX = (byte*)outputCVBPC.PointComponents.X.BasePtr;
            byte* ptrY = (byte*)outputCVBPC.PointComponents.Y.BasePtr;
            byte* ptrZ = (byte*)outputCVBPC.PointComponents.Z.BasePtr;

            for (int j = 0; j < rows; j++)
            {
                Parallel.For(0, cols, i =>
                {
                    // set depth value for pixel 
                    accessI[j, i] = (byte)zividArray[j, i, 3];

                    // The depth pixel has already been written above, so skipping a NaN point only
                    // affects the cloud.
                    if (float.IsNaN(zividArray[j, i, 0]))
                    {
                        nANs++;
                    }
                    else
                    {
                        float* px = (float*)(ptrX + xInc * i + (j * cols) * xInc);
                        float* py = (float*)(ptrY + yInc * i + (j * cols) * yInc);
                        float* pz = (float*)(ptrZ + zInc * i + (j * cols) * zInc);

                        // crop coordinates 
                        float xcoord = zividArray[j, i, 0];
                        if (xcoord > (cols / 2) || xcoord < (-1 * (cols / 2)))
                        {
                            xcoord = 0;
                        }
                        float ycoord = zividArray[j, i, 1];
                        if (ycoord > (rows / 2) || ycoord < (-1 * (rows / 2)))
                        {
                            ycoord = 0;
                        }
                        float zcoord = zividArray[j, i, 2];
                        if (zcoord > 10000 || zcoord < 0)
                        {
                            zcoord = 0;
                        }

                        // convert mm to m
                        *px = zividArray[j, i, 0] / 1000;
                        *py = zividArray[j, i, 1] / 1000;
                        *pz = zividArray[j, i, 2] / 1000;
                    }
                });
            }

            // Cropped exactly like the other point-cloud paths.
            PointCloud outputPC = CropNullpoints(outputCVBPC,rows,cols);
            // Color is not produced here, so ColorImage is null in the result.
            CVBZividObject outputCVBZivid = new CVBZividObject(outputPC, null, depthImage);

            return outputCVBZivid;
        }

        /// <summary>
        /// crops a pointcloud by limiting the value ranges of X,Y,Z
        /// </summary>
        /// <param name="sparsePointcloudWithNulls"></param>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <returns></returns>
        public static PointCloud CropNullpoints(SparsePointCloud sparsePointcloudWithNulls, int rows, int cols)
        {
            // Bounds use integer halves of the grid size: rows = 1200 gives X in [-600, 600], and
            // cols = 1920 gives Y in [-960, 960].
            ValueRange<double> limitX = new ValueRange<double>(-1*(rows / 2), (rows / 2));
            ValueRange<double> limitY = new ValueRange<double>(-1*(cols / 2), (cols / 2));
            // The lower Z bound just above zero excludes points whose Z is zero or negative; the
            // upper bound is 10000.
            ValueRange<double> limitZ = new ValueRange<double>(0.000001, 10000);
            Cuboid pointcloudValueRange = new Cuboid(limitX, limitY, limitZ);
            // Crop returns a new PointCloud; the sparse input is not returned, and callers receive
            // only the cropped result.
            PointCloud pointcloudCropped = sparsePointcloudWithNulls.Crop(pointcloudValueRange);
            return pointcloudCropped;
        }
    }
}
