/*
 * Wraps the protobuf-net Serializer for three jobs: measuring the encoded length of a message,
 * turning an object into a byte array, and rebuilding an object from such bytes. Each method uses
 * its own MemoryStream, so calls share nothing except the TraceSerializedSizes flag, and none of
 * these methods reads that flag.
 */
using System;
using System.Linq;

using System.IO;

using SPIStdEnumLib;
using JalmeDor;

using ProtoBuf;
using ProtoBuf.Meta;



using MELRADEXServiceBusLib;

using ProtoBuf.Serializers;

namespace TallaRen
{
    //not to be exposed to DLL user
    public class SerializeHelper
    {
        static public bool TraceSerializedSizes;


        static public Int64 SerializedSize<T>(T MsgItem)
        {
            Int64 lResult = 0;

            using (MemoryStream mMemStream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<T>(mMemStream, MsgItem);
                // The stream starts empty, so its Length equals the number of bytes the serializer
                // wrote.
                lResult = mMemStream.Length;
            }
            return lResult;
        }

        static public byte[] SerializeObjectWithProtoBuf<T>(T SourceObject)
        {
            byte[] DestinationBytes = null;
            
            using (MemoryStream pMemStream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<T>(pMemStream, SourceObject);
                pMemStream.Flush();
                DestinationBytes = pMemStream.ToArray();
            }
            return DestinationBytes;
        }

        static public T Deserialize<T>(byte[] SerializedData)
        {
            T DestinationObject = default(T) ;
            
            using (MemoryStream pMemStream = new MemoryStream())
            {
                if (SerializedData != null)
                {
                    pMemStream.Write(SerializedData, 0, SerializedData.Length);
                    pMemStream.Flush();
                }
                // Write leaves the position at the end, so the stream must be rewound before
                // reading. With null input the stream stays empty, and protobuf-net reads from
                // zero bytes.
                pMemStream.Position = 0;
                DestinationObject = ProtoBuf.Serializer.Deserialize<T>(pMemStream);
        
            }
            return DestinationObject;
        }
    }
}
