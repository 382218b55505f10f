/*
 * Checks the library against frames built from synthetic arrays. MakeArray lays out points and
 * colour channels with known values, and ValidPoints derives the expected cloud by skipping NaN
 * points and dividing by 1000 or 1. ReadPoints walks a result cloud through its component
 * pointers, so the expected and actual clouds can be compared as ordered lists. AssertPlanes
 * checks image planes against the array's channels at every valid point. Most facts run the same
 * check through CVBZividConversionClass, whose clouds are expected in metres, and through
 * FrameExtensions, whose clouds are expected in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stemmer.Cvb;
using Xunit;
using Frame = Zivid.NET.Frame;

namespace CVBZividLib.Tests
{
    /// <summary>
    /// The library's jobs through both entry points, CVBZividConversionClass and FrameExtensions,
    /// on frames made through the Zivid.NET stand-in.
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// A frame's array: every point inside the crop box, x and y centred, z = 1 + slot / 2 mm,
        /// channels 3 to 6 (depth, red, green, blue) = 10 * channel + slot; x, y, z NaN where isNaN says.
        /// </summary>
        private static float[,,] MakeArray(int rows, int cols, Func<int, int, bool> isNaN)
        {
            // Seven channels per point: x, y and z, then depth, red, green and blue.
            float[,,] array = new float[rows, cols, 7];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    int slot = row * cols + col;
                    bool nan = isNaN(row, col);
                    // NaN goes only into x, y and z, and the channels keep their values; the
                    // checks detect such points by testing x alone. Centring with 4 rows gives x =
                    // -1.5, -0.5, 0.5 and 1.5.
                    array[row, col, 0] = nan ? float.NaN : row - (rows - 1) / 2f;
                    array[row, col, 1] = nan ? float.NaN : col - (cols - 1) / 2f;
                    // z grows by half a millimetre per slot, from 1 at slot 0 to 6.5 at slot 11 on
                    // the small array, so every point is distinct and positive.
                    array[row, col, 2] = nan ? float.NaN : 1 + slot / 2f;
                    for (int channel = 3; channel < 7; channel++)
                    {
                        // The modulo keeps large-array slots within a byte; for example, channel 6
                        // at slot 15999 gives 16059 % 256 = 187, so the byte cast in AssertPlanes
                        // is exact.
                        array[row, col, channel] = (10 * channel + slot) % 256;
                    }
                }
            }
            return array;
        }

        /// <summary>4 x 3, point (2, 1) NaN: 11 valid points.</summary>
        private static float[,,] SmallArray()
        {
            return MakeArray(4, 3, (row, col) => row == 2 && col == 1);
        }

        /// <summary>40 x 400, every third column NaN: 10,640 valid points, the columns converted in parallel.</summary>
        private static float[,,] LargeArray()
        {
            // Columns 0, 3, ..., 399 are NaN, which is 134 of the 400 columns, leaving 266 columns
            // times 40 rows = 10,640 points.
            return MakeArray(40, 400, (row, col) => col % 3 == 0);
        }

        /// <summary>
        /// Builds the expected cloud in row-major order without the NaN points. The division is
        /// done in float because Assert.Equal compares the tuples exactly; for example, x = -1.5 mm
        /// becomes -0.0015 m.
        /// </summary>
        private static List<(float, float, float)> ValidPoints(float[,,] array, float divisor)
        {
            var points = new List<(float, float, float)>();
            for (int row = 0; row < array.GetLength(0); row++)
            {
                for (int col = 0; col < array.GetLength(1); col++)
                {
                    if (!float.IsNaN(array[row, col, 0]))
                    {
                        points.Add((array[row, col, 0] / divisor, array[row, col, 1] / divisor, array[row, col, 2] / divisor));
                    }
                }
            }
            return points;
        }

        private static unsafe List<(float, float, float)> ReadPoints(PointCloud cloud)
        {
            var points = new List<(float, float, float)>();
            byte* x = (byte*)cloud.PointComponents.X.BasePtr;
            byte* y = (byte*)cloud.PointComponents.Y.BasePtr;
            byte* z = (byte*)cloud.PointComponents.Z.BasePtr;
            // One increment is used for all three components, which holds for the stub's
            // interleaved clouds, where each step is 12 bytes.
            long increment = cloud.PointComponents.X.Increment.ToInt64();
            for (long n = 0; n < cloud.NumPoints; n++)
            {
                points.Add((*(float*)(x + n * increment), *(float*)(y + n * increment), *(float*)(z + n * increment)));
            }
            return points;
        }

        /// <summary>Asserts that plane n holds channels[n] at [row, col] for each valid point.</summary>
        private static void AssertPlanes(float[,,] array, Image image, params int[] channels)
        {
            for (int plane = 0; plane < channels.Length; plane++)
            {
                LinearAccessData<byte> access = image.Planes[plane].GetLinearAccess<byte>();
                for (int row = 0; row < array.GetLength(0); row++)
                {
                    for (int col = 0; col < array.GetLength(1); col++)
                    {
                        if (!float.IsNaN(array[row, col, 0]))
                        {
                            // The float channel value is cast to byte before comparing, so the
                            // array's values must already lie in 0 to 255.
                            Assert.Equal((byte)array[row, col, channels[plane]], access[row, col]);
                        }
                    }
                }
            }
        }

        [Fact]
        public void PointCloud_HoldsTheValidPoints_ClassInMetres_ExtensionsInMillimetres()
        {
            float[,,] array = SmallArray();
            Frame frame = new Frame(array);
            // The same points twice: divided by 1000 for the class's metres and by 1 for the
            // extensions' millimetres.
            List<(float, float, float)> metres = ValidPoints(array, 1000);
            List<(float, float, float)> millimetres = ValidPoints(array, 1);

            // 4 x 3 = 12 slots, minus the NaN at (2, 1).
            Assert.Equal(11, metres.Count);
            // The frame and raw-array entry points must give the same points, in the same order,
            // as ValidPoints.
            Assert.Equal(metres, ReadPoints(CVBZividConversionClass.ZividFrame2CVBPointcloud(frame)));
            Assert.Equal(metres, ReadPoints(CVBZividConversionClass.ZividArray2CVBPointcloud(array)));
            Assert.Equal(millimetres, ReadPoints(frame.ToCVBPointCloud()));
            Assert.Equal(millimetres, ReadPoints(FrameExtensions.ZividArray2CVBPointcloud(array)));
        }

        [Fact]
        public void ZividArray_IsTheFramesArray()
        {
            float[,,] array = SmallArray();
            Frame frame = new Frame(array);

            // The arrays are compared element by element, so a copy passes. float.Equals treats
            // NaN as equal to NaN, so the blanked point does not fail the comparison.
            Assert.Equal(array, CVBZividConversionClass.ZividPointcloud2ZividArray(frame));
            Assert.Equal(array, frame.ToZividArray());
            Assert.Equal(array, FrameExtensions.ZividPointcloud2ZividArray(frame));
        }

        [Fact]
        public void PointList_HoldsEachValidPointAtItsSlot_OnALargeFrame()
        {
            float[,,] array = LargeArray();
            var expected = new List<(float, float, float)>();
            foreach (int slot in Enumerable.Range(0, 40 * 400))
            {
                int row = slot / 400, col = slot % 400;
                // Unlike the clouds, the point array keeps one entry per slot in row-major order,
                // with (0, 0, 0) where the frame has NaN, and holds unscaled millimetres.
                expected.Add(float.IsNaN(array[row, col, 0]) ? (0, 0, 0) : (array[row, col, 0], array[row, col, 1], array[row, col, 2]));
            }

            Point3Dcf[] points = CVBZividConversionClass.ZividArray2CVBPoints(array);

            // The comparison is ordered, so a point in the wrong slot fails even if all the values
            // are present.
            Assert.Equal(expected, points.Select(p => (p.X, p.Y, p.Z)));
        }

        [Fact]
        public void ColorImage_HoldsRedGreenBlue()
        {
            float[,,] array = SmallArray();
            Frame frame = new Frame(array);

            // Planes 0, 1 and 2 must carry channels 4, 5 and 6, which are red, green and blue in
            // that order.
            AssertPlanes(array, CVBZividConversionClass.GetCVBcolorImageFromZividFrame(frame), 4, 5, 6);
            AssertPlanes(array, frame.GetCVBcolorImage(), 4, 5, 6);
        }

        [Fact]
        public void DepthImage_HoldsChannel3()
        {
            float[,,] array = SmallArray();
            Frame frame = new Frame(array);

            // A single plane carrying channel 3.
            AssertPlanes(array, CVBZividConversionClass.GetCVBdepthImageFromZividFrame(frame), 3);
            AssertPlanes(array, frame.GetCVBdepthImage(), 3);
        }

        [Fact]
        public void SeveralAtOnce_CloudWithColorOrDepthOrBoth()
        {
            float[,,] array = SmallArray();
            Frame frame = new Frame(array);
            List<(float, float, float)> metres = ValidPoints(array, 1000);
            List<(float, float, float)> millimetres = ValidPoints(array, 1);

            CVBZividConversionClass.CVBZividObject cloudAndColor = CVBZividConversionClass.GetCVBImageAndCVBPointcloudFromZividFrame(frame);
            Assert.Equal(metres, ReadPoints(cloudAndColor.pointCloud));
            AssertPlanes(array, cloudAndColor.colorImage, 4, 5, 6);
            // The combined object leaves the image that was not requested null.
            Assert.Null(cloudAndColor.depthImage);
            CVBZividConversionClass.CVBZividObject cloudAndDepth = CVBZividConversionClass.GetCVBdepthImageAndCVBPointcloudFromZividFrame(frame);
            Assert.Equal(metres, ReadPoints(cloudAndDepth.pointCloud));
            AssertPlanes(array, cloudAndDepth.depthImage, 3);
            Assert.Null(cloudAndDepth.colorImage);
            CVBZividConversionClass.CVBZividObject all = CVBZividConversionClass.GetCVBImageAndCVBPointcloudAnddepthImageFromZividFrame(frame);
            Assert.Equal(metres, ReadPoints(all.pointCloud));
            AssertPlanes(array, all.colorImage, 4, 5, 6);
            AssertPlanes(array, all.depthImage, 3);

            FrameExtensions.CVBZividObject extCloudAndColor = frame.GetCVBcolorImageAndCVBPointcloud();
            Assert.Equal(millimetres, ReadPoints(extCloudAndColor.pointCloud));
            AssertPlanes(array, extCloudAndColor.colorImage, 4, 5, 6);
            Assert.Null(extCloudAndColor.depthImage);
            FrameExtensions.CVBZividObject extCloudAndDepth = frame.GetCVBdepthImageAndCVBPointcloud();
            Assert.Equal(millimetres, ReadPoints(extCloudAndDepth.pointCloud));
            AssertPlanes(array, extCloudAndDepth.depthImage, 3);
            Assert.Null(extCloudAndDepth.colorImage);
            FrameExtensions.CVBZividObject extAll = frame.GetCVBcolorImageAndCVBPointcloudAndCVBdepthImage();
            Assert.Equal(millimetres, ReadPoints(extAll.pointCloud));
            AssertPlanes(array, extAll.colorImage, 4, 5, 6);
            AssertPlanes(array, extAll.depthImage, 3);
        }

        [Fact]
        public unsafe void CropNullpoints_KeepsOnlyThePointsInsideTheBox()
        {
            // rows 4, cols 6: x in [-2, 2], y in [-3, 3], z in [1e-6, 10000]
            var inside = new List<(float, float, float)> { (-2, -3, 0.001f), (2, 3, 10000) };
            // Each of these breaks one bound of the box given above: x = 2.5 > 2, y = -3.5 < -3, z
            // = 0 below 1e-6 and z = 10001 above 10000. The inside points sit on the x and y
            // bounds and on the z maximum, so those bounds must count as inside.
            var outside = new List<(float, float, float)> { (2.5f, 0, 1), (0, -3.5f, 1), (0, 0, 0), (0, 0, 10001) };
            // Points are written straight into a cloud, so the crop sees exact values without any
            // conversion in between.
            SparsePointCloud cloud = new SparsePointCloud(inside.Count + outside.Count);
            long increment = cloud.PointComponents.X.Increment.ToInt64();
            int n = 0;
            // n advances only in the z write, so the x, y and z writes of one point share the same
            // offset.
            foreach ((float x, float y, float z) in inside.Concat(outside))
            {
                *(float*)((byte*)cloud.PointComponents.X.BasePtr + n * increment) = x;
                *(float*)((byte*)cloud.PointComponents.Y.BasePtr + n * increment) = y;
                *(float*)((byte*)cloud.PointComponents.Z.BasePtr + n++ * increment) = z;
            }

            // Both crops take the same rows and columns and must keep exactly the two inside
            // points, in their original order.
            Assert.Equal(inside, ReadPoints(CVBZividConversionClass.CropNullpoints(cloud, 4, 6)));
            Assert.Equal(inside, ReadPoints(FrameExtensions.CropNullpoints(cloud, 4, 6)));
        }

        [Fact]
        public void ClassClouds_OfALargeFrame_HoldExactlyItsValidPoints()
        {
            float[,,] array = LargeArray();
            Frame frame = new Frame(array);
            List<(float, float, float)> metres = ValidPoints(array, 1000);
            // Every class call that yields a cloud, each evaluated fresh, all compared with the
            // same metre list, including its order.
            var conversions = new List<Func<PointCloud>>
            {
                () => CVBZividConversionClass.ZividFrame2CVBPointcloud(frame),
                () => CVBZividConversionClass.GetCVBImageAndCVBPointcloudFromZividFrame(frame).pointCloud,
                () => CVBZividConversionClass.GetCVBdepthImageAndCVBPointcloudFromZividFrame(frame).pointCloud,
                () => CVBZividConversionClass.GetCVBImageAndCVBPointcloudAnddepthImageFromZividFrame(frame).pointCloud,
            };

            // The test host keeps the pool's threads busy: free more, so that Parallel.For runs the columns at once, as in a program.
            ThreadPool.SetMinThreads(2 * Environment.ProcessorCount, 2 * Environment.ProcessorCount);

            Assert.Equal(10640, metres.Count);
            // Assert.All runs every conversion and reports each failing one instead of stopping at
            // the first.
            Assert.All(conversions, convert => Assert.Equal(metres, ReadPoints(convert())));
        }

        [Fact]
        public void NullFrameOrArray_ThrowsArgumentNullExceptionNamingIt()
        {
            // A typed null, so each call binds to the Frame overload or the Frame extension
            // method.
            Frame none = null;
            var frameCalls = new List<Func<object>>
            {
                () => CVBZividConversionClass.ZividFrame2CVBPointcloud(none),
                () => CVBZividConversionClass.ZividPointcloud2ZividArray(none),
                () => CVBZividConversionClass.GetCVBcolorImageFromZividFrame(none),
                () => CVBZividConversionClass.GetCVBdepthImageFromZividFrame(none),
                () => CVBZividConversionClass.GetCVBImageAndCVBPointcloudFromZividFrame(none),
                () => CVBZividConversionClass.GetCVBdepthImageAndCVBPointcloudFromZividFrame(none),
                () => CVBZividConversionClass.GetCVBImageAndCVBPointcloudAnddepthImageFromZividFrame(none),
                () => none.ToCVBPointCloud(),
                () => none.ToZividArray(),
                () => none.GetCVBcolorImage(),
                () => none.GetCVBdepthImage(),
                () => none.GetCVBcolorImageAndCVBPointcloud(),
                () => none.GetCVBdepthImageAndCVBPointcloud(),
                () => none.GetCVBcolorImageAndCVBPointcloudAndCVBdepthImage(),
            };
            var arrayCalls = new List<Func<object>>
            {
                () => CVBZividConversionClass.ZividArray2CVBPoints(null),
                () => CVBZividConversionClass.ZividArray2CVBPointcloud(null),
            };

            // Extension methods can be called on a null receiver, so the FrameExtensions calls
            // reach the library's own null check; every call must name the parameter zividFrame.
            Assert.All(frameCalls, call => Assert.Equal("zividFrame", Assert.Throws<ArgumentNullException>(call).ParamName));
            // The raw-array overloads must name zividArray instead.
            Assert.All(arrayCalls, call => Assert.Equal("zividArray", Assert.Throws<ArgumentNullException>(call).ParamName));
        }
    }
}
