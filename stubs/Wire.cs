// Part of the stand-ins in stubs/: the framing that the GT.Net and GroupLab.Networking stand-ins and the
// media space server stand-in share on their TCP links. A frame is a channel byte, a length and the bytes
// of one object serialised with the BinaryFormatter.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Stubs
{
    internal static class Wire
    {
        public static byte[] Pack(object obj)
        {
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, obj);
            return ms.ToArray();
        } // end Pack()

        public static object Unpack(byte[] data)
        {
            return new BinaryFormatter().Deserialize(new MemoryStream(data));
        } // end Unpack()

        public static void Write(Stream stream, byte channel, byte[] data)
        {
            lock (stream)
            {
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(channel);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
        } // end Write()

        // Throws at the end of the stream
        public static byte[] Read(Stream stream, out byte channel)
        {
            BinaryReader reader = new BinaryReader(stream);
            channel = reader.ReadByte();
            int length = reader.ReadInt32();
            byte[] data = reader.ReadBytes(length);
            if (data.Length < length) throw new EndOfStreamException();
            return data;
        } // end Read()
    } // end Wire
}
