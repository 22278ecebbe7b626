// Stand-in for the NAudio.Lame package, which no package registry reachable here serves.
// It does not encode MP3: it writes the PCM it is given to the stream unchanged, so a
// record keeps its .mp3 name but holds raw 16 kHz, 16-bit mono PCM.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Lame
{
    public enum LAMEPreset
    {
        STANDARD
    }

    public class LameMP3FileWriter : Stream
    {
        private readonly Stream _outStream;

        public LameMP3FileWriter(Stream outStream, WaveFormat format, LAMEPreset quality)
        {
            _outStream = outStream;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _outStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _outStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _outStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
