/*
 * Frames packets for the wire: BasicFamily builds a Head from its constructor arguments, and
 * Serialize writes the head and then the body that a subclass writes in SerializeBody. Deserialize
 * reads exactly Head.Length bytes into that same Head and then passes the reader to
 * DeserializeBody, so head and body fields must be read in the order they were written. Both
 * methods first move the stream's Position to the given offset and leave the stream open
 * afterwards.
 */
using System;
using System.IO;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.Protocol
{
    /// <summary>
    /// 命令
    /// </summary>
    public enum Commands : ushort
    {
        MessageRequest = 0x0101
    }

    /// <summary>
    /// 消息类型
    /// </summary>
    public enum IMMessageType : byte
    {
        ordinary = 0
    }

    /// <summary>
    /// 文件操作
    /// </summary>
    public enum FileOpType : byte
    {
        send = 67
    }

    /// <summary>
    /// 包头：版本、命令、序号、消息类型
    /// </summary>
    public class Head
    {
        /// <summary>
        /// 2 bytes version + 2 bytes command + 4 bytes sequence + 1 byte message type = 9; this
        /// must match the offsets in Deserialize and the bytes that Serialize writes.
        /// </summary>
        public const int Length = 9;

        public Version Version { get; set; }
        public Commands Command { get; set; }
        public uint Sequence { get; set; }
        public byte MessageType { get; set; }

        /// <summary>
        /// 从缓冲区读包头
        /// </summary>
        public void Deserialize(byte[] buffer, int offset)
        {
            Version = (Version)BitConverter.ToUInt16(buffer, offset);
            Command = (Commands)BitConverter.ToUInt16(buffer, offset + 2);
            Sequence = BitConverter.ToUInt32(buffer, offset + 4);
            MessageType = buffer[offset + 8];
        }

        internal void Serialize(BinaryWriter writer)
        {
            writer.Write((ushort)Version);
            writer.Write((ushort)Command);
            writer.Write(Sequence);
            writer.Write(MessageType);
        }
    }

    /// <summary>
    /// 数据包基类：先写包头再写包体
    /// </summary>
    public abstract class BasicFamily
    {
        protected BasicFamily(Commands command, Version version, uint sequence, byte messageType)
        {
            Head = new Head { Command = command, Version = version, Sequence = sequence, MessageType = messageType };
        }

        public Head Head { get; private set; }

        public void Serialize(Stream stream, uint offset)
        {
            // Writing starts at offset and overwrites whatever bytes are already there.
            stream.Position = offset;
            using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                Head.Serialize(writer);
                SerializeBody(writer);
            }
        }

        /// <summary>
        /// 从流的 offset 处读包头和包体
        /// </summary>
        public void Deserialize(Stream stream, int offset)
        {
            stream.Position = offset;
            using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                // Head.Length here is the constant 9. If the stream holds fewer than 9 bytes,
                // ReadBytes returns a shorter array, and reading the head from it throws.
                Head.Deserialize(reader.ReadBytes(Head.Length), 0);
                DeserializeBody(reader);
            }
        }

        protected abstract void SerializeBody(BinaryWriter writer);

        protected abstract void DeserializeBody(BinaryReader reader);
    }
}
