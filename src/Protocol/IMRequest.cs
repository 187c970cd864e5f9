/*
 * Carries one instant message as a MessageRequest packet, with its body written after the head in
 * one fixed field order, so SerializeBody and DeserializeBody must change together. Strings use
 * BinaryWriter's length-prefixed form, and the text encoding travels as its code page. The font
 * follows only when a flag says it is present, and the message bytes carry an int length prefix.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.Protocol
{
    /// <summary>
    /// 即时消息包
    /// </summary>
    public class IMRequest : BasicFamily
    {
        /// <summary>
        /// Defaults to protocol version V_0001, sequence 0 and message type 0, which is the value
        /// of IMMessageType.ordinary.
        /// </summary>
        public IMRequest()
            : this(Version.V_0001, 0, 0)
        {
        }

        public IMRequest(Version version, uint sequence, byte messageType)
            : base(Commands.MessageRequest, version, sequence, messageType)
        {
        }

        public byte FragmentID { get; set; }
        public string SendUserIdentity { get; set; }
        public string ReceiveUserIdentity { get; set; }
        public int SendClientVersion { get; set; }
        public DateTime SendDateTime { get; set; } = DateTime.Now;
        /// <summary>
        /// 正文编码，随包传代码页
        /// </summary>
        public Encoding Encode { get; set; } = Encoding.Unicode;
        /// <summary>
        /// 字体：名称、大小、粗体/斜体/下划线
        /// </summary>
        public Font FontStyle { get; set; }
        public Color FontColor { get; set; }
        public byte[] Message { get; set; } = new byte[0];

        protected override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(FragmentID);
            // Null identities are written as empty strings, so the receiver reads them back as
            // empty strings, not null.
            writer.Write(SendUserIdentity ?? string.Empty);
            writer.Write(ReceiveUserIdentity ?? string.Empty);
            writer.Write(SendClientVersion);
            // ToBinary keeps the DateTimeKind, so a local time from DateTime.Now is read back as a
            // local time.
            writer.Write(SendDateTime.ToBinary());
            writer.Write(Encode.CodePage);
            // The flag tells the reader whether name, size and style follow. When it is false,
            // DeserializeBody leaves FontStyle unchanged.
            writer.Write(FontStyle != null);
            if (FontStyle != null)
            {
                writer.Write(FontStyle.Name);
                writer.Write(FontStyle.SizeInPoints);
                writer.Write((int)FontStyle.Style);
            }
            // The color is written as a 32-bit ARGB value, so a named color comes back as an
            // unnamed color with the same components.
            writer.Write(FontColor.ToArgb());
            byte[] message = Message ?? new byte[0];
            writer.Write(message.Length);
            writer.Write(message);
        }

        protected override void DeserializeBody(BinaryReader reader)
        {
            FragmentID = reader.ReadByte();
            SendUserIdentity = reader.ReadString();
            ReceiveUserIdentity = reader.ReadString();
            SendClientVersion = reader.ReadInt32();
            SendDateTime = DateTime.FromBinary(reader.ReadInt64());
            // GetEncoding throws if the received code page is not available on the reading
            // machine.
            Encode = Encoding.GetEncoding(reader.ReadInt32());
            if (reader.ReadBoolean())
            {
                string name = reader.ReadString();
                float size = reader.ReadSingle();
                FontStyle = new Font(name, size, (System.Drawing.FontStyle)reader.ReadInt32(), GraphicsUnit.Point);
            }
            FontColor = Color.FromArgb(reader.ReadInt32());
            // Reads the int length prefix first and then that many bytes. If the stream ends
            // early, the array is shorter than the prefix says.
            Message = reader.ReadBytes(reader.ReadInt32());
        }
    }
}
