using System;

namespace Obdera.CoreAudio.Common
{
    /// <summary>
    /// One captured audio buffer: the first BytesRecorded bytes of the buffer hold the samples.
    /// </summary>
    public class AudioBufferCapturedEventArgs : EventArgs
    {
        private readonly byte[] buffer;

        public AudioBufferCapturedEventArgs(byte[] buffer, int bytesRecorded)
        {
            this.buffer = buffer;
            BytesRecorded = bytesRecorded;
        }

        public int BytesRecorded { get; }

        public byte[] GetBuffer()
        {
            return buffer;
        }
    }
}
