using System;
using System.IO;
namespace main
{
	/// <summary>
	/// A read-only stream that takes each byte from a text reader as two hex digits, upper or
	/// lower case. White space between digits, such as line ends, is passed over.
	/// </summary>
	class HexStdIn : Stream
	{
		readonly TextReader reader;

		public HexStdIn(TextReader reader)
		{
			this.reader = reader;
		}

		/// <summary>
		/// Fills the bytes asked for, and returns fewer only at the end of input.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			for(int i = 0; i < count; i++)
			{
				var high = ReadDigit();
				var low = ReadDigit();
				if( high < 0 || low < 0 )
					return i;
				buffer[offset + i] = (byte)( high << 4 | low );
			}
			return count;
		}

		/// <summary>
		/// Reads the next hex digit, passing over white space.
		/// </summary>
		/// <returns>The digit's value, or -1 at the end of input.</returns>
		int ReadDigit()
		{
			int c;
			do
				c = reader.Read();
			while( c >= 0 && char.IsWhiteSpace( (char)c ) );
			return c < 0 ? -1 : Convert.ToInt32( ((char)c).ToString(), 16 );
		}

		public override void Flush()
		{
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}
}
