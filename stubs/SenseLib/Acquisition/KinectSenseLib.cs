// SenseLib replacement (stubs/): the maker's library cannot be had. The Kinect is a device; a plain
// stand-in for it inside this class gives placeholder images of the selected streams and one tracked
// person. Written from what ClientCommunication and MainWindow call.
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SenseLib.DataFrames.Kinect;
using SenseLib.Utils.DataIO;

namespace SenseLib.Acquisition.Kinect
{
    /// <summary>
    /// Builds made-up Kinect frames rather than reading a device. GetFrame throws unless OpenSensor
    /// has run, which InitializeSensor does, and CloseSensor has not run since. Each frame holds
    /// images only for the streams chosen in InitializeSensor, plus one person at fixed fractions
    /// of each image size, and its patterns shift with a frame counter. FrameToBytes copies the
    /// frame, deflates the colour image when colorCompression is above 0 and the gray images when
    /// grayCompression is above 0, then serializes it. BytesToFrame reverses those steps.
    /// </summary>
    public class KinectSenseLib
    {
        private const int DeviceWidthColor = 1920, DeviceHeightColor = 1080;
        private const int DeviceWidthGray = 512, DeviceHeightGray = 424;

        /// <summary>
        /// The stand-in person's joints (in KinectPerson's order) and face points (eyes, nose, mouth
        /// corners), as fractions of the image's width and height.
        /// </summary>
        private static readonly PointF[] Joints =
        {
            new PointF(0.50f, 0.25f), new PointF(0.50f, 0.35f), new PointF(0.50f, 0.60f), new PointF(0.35f, 0.50f),
            new PointF(0.65f, 0.50f), new PointF(0.42f, 0.90f), new PointF(0.58f, 0.90f)
        };
        private static readonly PointF[] Face =
        {
            new PointF(0.49f, 0.24f), new PointF(0.51f, 0.24f), new PointF(0.50f, 0.25f), new PointF(0.49f, 0.26f),
            new PointF(0.51f, 0.26f)
        };

        private KinectSelection selection;
        private int widthColor, heightColor, widthGray, heightGray;
        private int colorCompression, grayCompression;
        private bool isOpen;
        private int frameNumber;

        /// <summary>
        /// Opens the selected streams, colour and gray images scaled by their factor; a compression
        /// above 0 makes FrameToBytes store that image compressed.
        /// </summary>
        public void InitializeSensor(KinectSelection selection, float colorScale, float grayScale,
            int colorCompression, int grayCompression)
        {
            this.selection = selection;
            this.widthColor = (int)(DeviceWidthColor * colorScale);
            this.heightColor = (int)(DeviceHeightColor * colorScale);
            this.widthGray = (int)(DeviceWidthGray * grayScale);
            this.heightGray = (int)(DeviceHeightGray * grayScale);
            this.colorCompression = colorCompression;
            this.grayCompression = grayCompression;

            this.OpenSensor();
        }

        /// <summary>
        /// The stand-in device answers at once while its streams are open.
        /// </summary>
        public bool IsSensorAvailable(int msTimeout)
        {
            return this.isOpen;
        }

        public void OpenSensor()
        {
            this.isOpen = true;
        }

        public void CloseSensor()
        {
            this.isOpen = false;
        }

        public KinectFrame GetFrame()
        {
            if (!this.isOpen)
                throw new InvalidOperationException("The Kinect sensor is not open.");

            int n = this.frameNumber++;
            int wc = this.widthColor, hc = this.heightColor, wg = this.widthGray, hg = this.heightGray;
            KinectFrame frame = new KinectFrame
            {
                WidthColor = wc,
                HeightColor = hc,
                WidthGray = wg,
                HeightGray = hg,
                Persons = new[]
                {
                    new KinectPerson
                    {
                        JointsColor = Place(Joints, wc, hc),
                        JointsDepth = Place(Joints, wg, hg),
                        FacePoints = Place(Face, wc, hc)
                    }
                }
            };

            if (this.selection.Color)
                frame.ColorImage = Placeholder(wc, hc, 3, (x, y) => ((x + n) & 255) | ((y & 255) << 8) | (128 << 16));
            if (this.selection.Depth)
                frame.DepthImage = Placeholder(wg, hg, 2, (x, y) => 500 + (x + y + n) % 4000);
            if (this.selection.Infrared)
                frame.InfraImage = Placeholder(wg, hg, 2, (x, y) => (x * 128 + n) & 0xFFFF);
            if (this.selection.Body)
                frame.BodyImage = Placeholder(wg, hg, 1,
                    (x, y) => x > 0.35 * wg && x < 0.65 * wg && y > 0.2 * hg && y < 0.9 * hg ? 0 : 255);

            return frame;
        }

        public byte[] FrameToBytes(KinectFrame frame)
        {
            KinectFrame packed = frame.Copy();
            packed.ColorCompressed = this.colorCompression > 0;
            packed.GrayCompressed = this.grayCompression > 0;
            Code(packed, Compress);

            return Serialization.Serialize(packed);
        }

        public KinectFrame BytesToFrame(byte[] bytes)
        {
            KinectFrame frame = Serialization.Deserialize<KinectFrame>(bytes);
            Code(frame, Decompress);
            frame.ColorCompressed = false;
            frame.GrayCompressed = false;

            return frame;
        }

        public void DisposeKinectSenseLib()
        {
            this.CloseSensor();
            this.selection = null;
        }

        /// <summary>
        /// Applies code to the colour image, and to the gray images, where the frame marks them compressed.
        /// </summary>
        private static void Code(KinectFrame frame, Func<byte[], byte[]> code)
        {
            if (frame.ColorCompressed)
                frame.ColorImage = code(frame.ColorImage);
            if (frame.GrayCompressed)
            {
                frame.DepthImage = code(frame.DepthImage);
                frame.InfraImage = code(frame.InfraImage);
                frame.BodyImage = code(frame.BodyImage);
            }
        }

        private static Point[] Place(PointF[] fractions, int width, int height)
        {
            return fractions.Select(f => new Point((int)(f.X * width), (int)(f.Y * height))).ToArray();
        }

        /// <summary>
        /// An image whose pixel (x, y) holds sample(x, y) in bytesPerPixel little-endian bytes.
        /// </summary>
        private static byte[] Placeholder(int width, int height, int bytesPerPixel, Func<int, int, int> sample)
        {
            byte[] image = new byte[width * height * bytesPerPixel];
            int i = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int value = sample(x, y);
                    for (int b = 0; b < bytesPerPixel; b++)
                        image[i++] = (byte)(value >> (8 * b));
                }

            return image;
        }

        private static byte[] Compress(byte[] image)
        {
            if (image == null)
                return null;

            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal))
                    deflate.Write(image, 0, image.Length);

                return output.ToArray();
            }
        }

        private static byte[] Decompress(byte[] data)
        {
            if (data == null)
                return null;

            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                    deflate.CopyTo(output);

                return output.ToArray();
            }
        }
    }
}
