using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
namespace main
{
	/// <summary>
	/// An object key as it goes over the wire, told apart from an int value.
	/// </summary>
	record Ref( int Key );

	/// <summary>
	/// Starts Program.dll as a driving process does and speaks hex to it over stdin and stdout.
	/// Types are all taken from System.Private.CoreLib.
	/// </summary>
	sealed class Bridge : IDisposable
	{
		readonly Process process = Process.Start( new ProcessStartInfo( "dotnet", [ Path.Combine( AppContext.BaseDirectory, "Program.dll" ) ] )
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		} );

		/// <summary>
		/// Starts the program and answers its BOOT as a person typing would.
		/// </summary>
		public static Bridge Booted()
		{
			var bridge = new Bridge();
			Assert.Equal( 0xFF, bridge.ReadByte() );
			bridge.SendText( "ff\n" );
			Assert.Equal( 0xFF, bridge.ReadByte() );
			return bridge;
		}

		public void SendText(string text)
		{
			process.StandardInput.Write( text );
			process.StandardInput.Flush();
		}

		/// <summary>
		/// Sends the bytes that the action writes as hex.
		/// </summary>
		public void Send(Action<BinaryWriter> write)
		{
			var message = new MemoryStream();
			write( new BinaryWriter( message ) );
			SendText( Convert.ToHexString( message.ToArray() ) );
		}

		/// <summary>
		/// Sends the message and reads the reply code.
		/// </summary>
		public byte Ask(Action<BinaryWriter> write)
		{
			Send( write );
			return ReadByte();
		}

		public byte New(string type, string[] types, params object[] vals)
		{
			return Ask( w =>
			{
				w.Write( (byte)1 );
				WriteType( w, type );
				WriteTypes( w, types );
				foreach(var val in vals)
					WriteValue( w, val );
			} );
		}

		public byte Invoke(string type, string name, string[] types, string retType, object target, params object[] vals)
		{
			return Ask( w =>
			{
				w.Write( (byte)2 );
				WriteType( w, type );
				WriteTypes( w, types );
				WriteString( w, name );
				WriteType( w, retType );
				WriteValue( w, target );
				foreach(var val in vals)
					WriteValue( w, val );
			} );
		}

		/// <summary>
		/// GET_FIELD (5) or, with a value, SET_FIELD (6).
		/// </summary>
		public byte Field(byte operation, string type, string fieldType, string field, object target, params object[] val)
		{
			return Ask( w =>
			{
				w.Write( operation );
				WriteType( w, type );
				WriteType( w, fieldType );
				WriteString( w, field );
				WriteValue( w, target );
				foreach(var v in val)
					WriteValue( w, v );
			} );
		}

		static void WriteTypes(BinaryWriter w, string[] types)
		{
			w.Write( (byte)types.Length );
			foreach(var type in types)
				WriteType( w, type );
		}

		static void WriteType(BinaryWriter w, string type)
		{
			WriteString( w, "System.Private.CoreLib" );
			WriteString( w, type );
		}

		static void WriteString(BinaryWriter w, string text)
		{
			w.Write( text.Length );
			w.Write( text.ToCharArray() );
		}

		static void WriteValue(BinaryWriter w, object val)
		{
			switch(val)
			{
				case null: w.Write( 0 ); break;
				case int i: w.Write( 3 ); w.Write( i ); break;
				case long l: w.Write( 4 ); w.Write( l ); break;
				case string s: w.Write( 15 ); WriteString( w, s ); break;
				case Ref r: w.Write( r.Key ); break;
			}
		}

		/// <summary>
		/// Reads the given number of bytes; a reply that does not come within ten seconds fails.
		/// </summary>
		byte[] Read(int count)
		{
			var chars = new char[ count * 2 ];
			var read = process.StandardOutput.ReadBlockAsync( chars, 0, chars.Length );
			if( !read.Wait( 10000 ) || read.Result < chars.Length )
				throw new EndOfStreamException( "No reply" );
			return Convert.FromHexString( chars );
		}

		public byte ReadByte() => Read( 1 )[0];

		int ReadInt32() => BitConverter.ToInt32( Read( 4 ) );

		public object ReadValue()
		{
			var tag = ReadInt32();
			switch(tag)
			{
				case 0: return null;
				case 3: return ReadInt32();
				case 4: return BitConverter.ToInt64( Read( 8 ) );
				case 15:
				{
					// The length counts UTF-16 chars; the chars come as UTF-8.
					var text = new StringBuilder();
					var decoder = Encoding.UTF8.GetDecoder();
					var chars = new char[ 2 ];
					for(var len = ReadInt32(); text.Length < len; )
						text.Append( chars, 0, decoder.GetChars( Read( 1 ), 0, 1, chars, 0 ) );
					return text.ToString();
				}
				default:
					Assert.True( tag >= 16, $"Unexpected tag {tag}" );
					return new Ref( tag );
			}
		}

		/// <summary>
		/// Whether the program ends with a failure within ten seconds.
		/// </summary>
		public bool Dies() => process.WaitForExit( 10000 ) && process.ExitCode != 0;

		public void Dispose()
		{
			process.Kill();
			process.Dispose();
		}
	}
}
