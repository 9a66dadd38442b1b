// SenseLib replacement (stubs/): the maker's library cannot be had; this is the protocol's wire format,
// written from what ClientCommunication and MainWindow call.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SenseLib.Utils.DataIO
{
    public static class Serialization
    {
        public static byte[] Serialize(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// The message the server reads: Int32 length, then the bytes.
        /// </summary>
        public static byte[] PackageMessage(byte[] message)
        {
            byte[] package = new byte[sizeof(int) + message.Length];
            BitConverter.GetBytes(message.Length).CopyTo(package, 0);
            message.CopyTo(package, sizeof(int));

            return package;
        }
    }
}
