// SenseLib replacement (stubs/): the maker's library cannot be had; the Kinect's frame and stream
// selection, written from what ClientCommunication, MainWindow and Transform call.
using System;
using System.Drawing;

namespace SenseLib.DataFrames.Kinect
{
    /// <summary>
    /// Which Kinect streams to open.
    /// </summary>
    [Serializable]
    public class KinectSelection
    {
        public bool Color { get; set; }
        public bool Depth { get; set; }
        public bool Infrared { get; set; }
        public bool Body { get; set; }

        public KinectSelection(bool all)
        {
            this.Color = all;
            this.Depth = all;
            this.Infrared = all;
            this.Body = all;
        }
    }

    /// <summary>
    /// A tracked person: joints in colour and in depth pixels, face points in colour pixels.
    /// </summary>
    [Serializable]
    public class KinectPerson
    {
        /// <summary>
        /// Joint order: head, spine shoulder, spine base, left hand, right hand, left foot, right foot.
        /// Each bone joins two joints.
        /// </summary>
        public static readonly int[,] Bones = { { 0, 1 }, { 1, 2 }, { 1, 3 }, { 1, 4 }, { 2, 5 }, { 2, 6 } };

        public Point[] JointsColor { get; set; }
        public Point[] JointsDepth { get; set; }
        public Point[] FacePoints { get; set; }
    }

    /// <summary>
    /// One Kinect frame: ColorImage is BGR (3 bytes a pixel), DepthImage and InfraImage are 16-bit,
    /// BodyImage is 8-bit; a stream that is not open leaves its image null.
    /// </summary>
    [Serializable]
    public class KinectFrame
    {
        public byte[] ColorImage { get; set; }
        public byte[] DepthImage { get; set; }
        public byte[] InfraImage { get; set; }
        public byte[] BodyImage { get; set; }

        public int WidthColor { get; set; }
        public int HeightColor { get; set; }
        public int WidthGray { get; set; }
        public int HeightGray { get; set; }

        public KinectPerson[] Persons { get; set; }

        internal bool ColorCompressed { get; set; }
        internal bool GrayCompressed { get; set; }

        internal KinectFrame Copy()
        {
            return (KinectFrame)this.MemberwiseClone();
        }

        public void DisposeFrame()
        {
            this.ColorImage = null;
            this.DepthImage = null;
            this.InfraImage = null;
            this.BodyImage = null;
            this.Persons = null;
        }
    }
}
