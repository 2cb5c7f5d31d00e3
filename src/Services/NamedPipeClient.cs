/*
 * Sends length-prefixed ASCII messages over an outbound named pipe on the local machine, using the
 * pipe name from the configuration. Connect must succeed before SendMessage is called. Disconnect
 * disposes the stream, so the next Connect builds a fresh one.
 */
using System;
using System.IO.Pipes;
using System.Text;
using LinkTo.Configuration;

namespace LinkTo.Services
{
    public class NamedPipeClient
    {
        private NamedPipeClientStream? _pipe;

        public void Connect(int timeout = 1000)
        {
            if (_pipe == null)
            {
                _pipe = new NamedPipeClientStream(".", App.Config.OnRead.NamedPipeName,
                    PipeDirection.Out);
            }

            _pipe.Connect(timeout);
        }

        public void Disconnect()
        {
            _pipe?.Dispose();
            _pipe = null;
        }

        private bool IsConnected => _pipe?.IsConnected ?? false;

        public int SendMessage(string message)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Message cannot be sent as the pipe is not connected");

            var outBuffer = new ASCIIEncoding().GetBytes(message);
            var length = outBuffer.Length;
            if (length > UInt16.MaxValue)
            {
                length = UInt16.MaxValue;
            }

            // Writes a two-byte big-endian length prefix capped at 65535. A 300-byte message sends
            // 1, then 44, then its bytes.
            _pipe.WriteByte((byte)(length / 256));
            _pipe.WriteByte((byte)(length & 255));
            _pipe.Write(outBuffer, 0, length);
            _pipe.Flush();
            // The returned count is the encoded message length plus the two prefix bytes.
            return outBuffer.Length + 2;
        }
    }
}
