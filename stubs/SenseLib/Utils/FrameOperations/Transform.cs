// SenseLib replacement (stubs/): the maker's library cannot be had; the overlays that the window's
// Kinect tab draws, written from what MainWindow calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SenseLib.DataFrames.Kinect;

namespace SenseLib.Utils.FrameOperations
{
    /// <summary>
    /// Pixel layouts of the images: BGR, 3 bytes a pixel; Gray16, 2 bytes a pixel, little-endian.
    /// </summary>
    public enum ColorTypes
    {
        BGR, Gray16
    }

    /// <summary>
    /// Overlays drawn in white (BGR) or at full scale (Gray16) for every tracked person; each
    /// draws on the image it is given and returns it.
    /// </summary>
    public static class Transform
    {
        public static byte[] SkeletonToColor(KinectFrame frame, ColorTypes colorType, bool drawJoints, int fatLevel)
        {
            return DrawSkeletons(frame.ColorImage, frame.WidthColor, frame.HeightColor, colorType,
                frame.Persons.Select(p => p.JointsColor), drawJoints, fatLevel);
        }

        public static byte[] SkeletonToGray(byte[] image, KinectFrame frame, ColorTypes colorType, bool drawJoints, int fatLevel)
        {
            return DrawSkeletons(image, frame.WidthGray, frame.HeightGray, colorType,
                frame.Persons.Select(p => p.JointsDepth), drawJoints, fatLevel);
        }

        public static byte[] FaceToColor(KinectFrame frame, ColorTypes colorType, int fatLevel)
        {
            foreach (KinectPerson person in frame.Persons)
                foreach (Point point in person.FacePoints)
                    DrawDot(frame.ColorImage, frame.WidthColor, frame.HeightColor, colorType, point, fatLevel);

            return frame.ColorImage;
        }

        public static byte[] TextToColor(byte[] image, KinectFrame frame, string text)
        {
            return DrawText(image, frame.WidthColor, frame.HeightColor, ColorTypes.BGR,
                frame.Persons.Select(p => p.JointsColor[0]), text);
        }

        public static byte[] TextToGray(byte[] image, KinectFrame frame, string text)
        {
            return DrawText(image, frame.WidthGray, frame.HeightGray, ColorTypes.Gray16,
                frame.Persons.Select(p => p.JointsDepth[0]), text);
        }

        /// <summary>
        /// Each 16-bit sample v becomes 65535·(v/65535)^gamma.
        /// </summary>
        public static byte[] GammaCorrection(byte[] image16, int width, int height, double gamma)
        {
            for (int i = 0; i < width * height * 2; i += 2)
            {
                double v = BitConverter.ToUInt16(image16, i) / 65535.0;
                ushort corrected = (ushort)Math.Round(65535 * Math.Pow(v, gamma));
                image16[i] = (byte)corrected;
                image16[i + 1] = (byte)(corrected >> 8);
            }

            return image16;
        }

        private static byte[] DrawSkeletons(byte[] image, int width, int height, ColorTypes colorType,
            IEnumerable<Point[]> persons, bool drawJoints, int fatLevel)
        {
            foreach (Point[] joints in persons)
            {
                for (int b = 0; b < KinectPerson.Bones.GetLength(0); b++)
                {
                    Point from = joints[KinectPerson.Bones[b, 0]], to = joints[KinectPerson.Bones[b, 1]];
                    int steps = Math.Max(1, Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)));
                    for (int s = 0; s <= steps; s++)
                    {
                        Point p = new Point(from.X + (to.X - from.X) * s / steps, from.Y + (to.Y - from.Y) * s / steps);
                        DrawDot(image, width, height, colorType, p, fatLevel);
                    }
                }

                if (drawJoints)
                    foreach (Point joint in joints)
                        DrawDot(image, width, height, colorType, joint, 3 * fatLevel);
            }

            return image;
        }

        /// <summary>
        /// Draws the text and the person's number above each person's head.
        /// </summary>
        private static byte[] DrawText(byte[] image, int width, int height, ColorTypes colorType,
            IEnumerable<Point> heads, string text)
        {
            int number = 0;
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 30), GraphicsUnit.Pixel))
            {
                foreach (Point head in heads)
                {
                    string label = text + (++number);
                    Size size;
                    using (Bitmap probe = new Bitmap(1, 1))
                    using (Graphics graphics = Graphics.FromImage(probe))
                        size = Size.Ceiling(graphics.MeasureString(label, font));

                    using (Bitmap bitmap = new Bitmap(size.Width, size.Height))
                    {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                            graphics.DrawString(label, font, Brushes.White, 0, 0);

                        for (int y = 0; y < size.Height; y++)
                            for (int x = 0; x < size.Width; x++)
                                if (bitmap.GetPixel(x, y).A > 127)
                                    Plot(image, width, height, colorType, head.X - size.Width / 2 + x, head.Y - 2 * size.Height + y);
                    }
                }
            }

            return image;
        }

        private static void DrawDot(byte[] image, int width, int height, ColorTypes colorType, Point center, int size)
        {
            for (int y = center.Y - size / 2; y <= center.Y + size / 2; y++)
                for (int x = center.X - size / 2; x <= center.X + size / 2; x++)
                    Plot(image, width, height, colorType, x, y);
        }

        private static void Plot(byte[] image, int width, int height, ColorTypes colorType, int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
                return;

            int bytesPerPixel = colorType == ColorTypes.BGR ? 3 : 2;
            for (int b = 0; b < bytesPerPixel; b++)
                image[(y * width + x) * bytesPerPixel + b] = 255;
        }
    }
}
