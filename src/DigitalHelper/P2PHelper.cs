/*
 * Converts any Serializable object to bytes with BinaryFormatter and back. App.Receive uses
 * RetrieveObject to rebuild a FileTransferModel from a request's Message, so both ends need the
 * same types.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 对象与字节互转（BinaryFormatter）
    /// </summary>
    public static class P2PHelper
    {
        public static byte[] GetBinaryFormatData(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                // ToArray returns only the written bytes, not the stream's larger internal buffer.
                return stream.ToArray();
            }
        }

        public static object RetrieveObject(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
