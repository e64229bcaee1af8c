using System;
using System.IO;
using Google.Protobuf;

namespace iChat
{
    /// <summary>
    /// One framed connection: each Message travels length-delimited over the stream.
    /// </summary>
    public class Client<T> : IDisposable
    {
        readonly Stream stream;

        Client(Stream stream)
        {
            this.stream = stream;
        }

        public static Client<T> FromStream(Stream stream)
        {
            return new Client<T>(stream);
        }

        public void Send(Message message)
        {
            lock (stream)
            {
                message.WriteDelimitedTo(stream);
                stream.Flush();
            }
        }

        /// <summary>
        /// Returns null once the stream has ended.
        /// </summary>
        public Message Receive()
        {
            try
            {
                return Message.Parser.ParseDelimitedFrom(stream);
            }
            catch (InvalidProtocolBufferException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
