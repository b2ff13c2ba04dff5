using System;
using System.IO;
namespace main
{
	/// <summary>
	/// A write-only stream that sends each byte to a text writer as two upper-case hex digits,
	/// high nibble first. Every write flushes the writer, since the other side waits for each reply.
	/// </summary>
	class HexStdOut : Stream
	{
		readonly TextWriter writer;

		public HexStdOut(TextWriter writer)
		{
			this.writer = writer;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			writer.Write( Convert.ToHexString( buffer, offset, count ) );
			writer.Flush();
		}

		public override void Flush()
		{
			writer.Flush();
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
		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
