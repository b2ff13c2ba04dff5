/*
 * Runs a request loop over standard input and output that lets another process drive .NET
 * reflection by naming types through an assembly name and a type name. It can construct objects,
 * call methods, and read or write public fields. Main wraps the console streams in binary reader
 * and writer adapters and hands control to Serve. Serve performs a BOOT handshake and then reads
 * one operation byte per request. Values cross the wire as tagged primitives or strings. Any other
 * object is sent as an integer key held in two static maps, and the GC operation removes those
 * entries.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
namespace main
{
	class Program
	{
		/// <summary>
		/// Keys start at 16 so they never clash with the value tags 0 to 15. ReadNetValue treats
		/// any tag of 16 or more as a key into objects.
		/// </summary>
		static int next = 16;
		static IDictionary<int,object> objects = new Dictionary<int, object>();
		/// <summary>
		/// Uses a reference comparer so that a returned object maps back to the key it was first
		/// given.
		/// </summary>
		static IDictionary<object,int> objectsBack = new Dictionary<object, int>( ReferenceEqualityComparer.Instance );

		/// <summary>
		/// Adds a value to the list of refs and returns its key.
		/// If the value already exists, it does not add it and it returns the key.
		/// </summary>
		/// <returns>The ref key.</returns>
		/// <param name="obj">The value to add to the list.</param>
		static int AddValue(object obj)
		{
			// Lookup is by reference, so only the same object gets the existing key; one that
			// merely compares equal gets a new one.
			if(objectsBack.ContainsKey(obj))
				return objectsBack[obj];
			objects[next] = obj;
			objectsBack[obj] = next;
			// The post-increment returns the key just stored. The first object gets 16, and next
			// becomes 17.
			return next++;
		}


		static void Main(string[] args)
		{
			// Both stdOut and stdIn must be set before Serve runs, because every later read and
			// write goes through them.
			stdOut = new BinaryWriter(new HexStdOut( new StreamWriter( Console.OpenStandardOutput(), Encoding.ASCII)));
			stdIn = new BinaryReader(new HexStdIn( new StreamReader( Console.OpenStandardInput(), Encoding.ASCII)));
			Serve();
		}

		static void Serve()
		{

			var err = Console.Error;
			err.WriteLine("boot");
			// The handshake order is fixed: send BOOT, require BOOT back, then send BOOT again.
			// Any other reply byte aborts with an exception before the loop starts.
			stdOut.Write( BOOT );
			err.WriteLine("write 1");
			var reply = stdIn.ReadByte();
			if( reply != BOOT )
				throw new InvalidOperationException($"Not BOOT: {(char)reply}");
			err.WriteLine("read 2");
			stdOut.Write( BOOT );
			err.WriteLine("write 3");
			err.WriteLine("ready");

			for(;;)
			{
				// When input ends, BinaryReader.ReadByte throws EndOfStreamException, which ends
				// the loop.
				int operation = stdIn.ReadByte();
				err.WriteLine($"got operation: {operation}");
				switch(operation)
				{
					// Create a new .NET object.
					case NEW_OBJ:
					{
						// All arguments are read before any check, so a rejected request still
						// consumes its full payload and the next operation byte stays aligned.
						var classType = ReadType();
						var argLen = stdIn.ReadByte();
						var types = new Type[ argLen ];
						for(int i = 0; i < argLen; i++)
						{
							types[i] = ReadType();
						}
						var vals = new object[ argLen ];
						for(int i = 0; i < argLen; i++)
						{
							vals[i] = ReadNetValue();
						}
						// A null type comes from ReadType when the assembly is not found or the
						// type name is not found in it.
						if( classType == null || Array.IndexOf( types, null ) >= 0 )
						{
							stdOut.Write( INVALID_TYPE );
							continue;
						}
						var constructorOpt = classType.GetConstructor(types);
						if( constructorOpt == null )
						{
							stdOut.Write( INVALID_SIGNATURE );
							continue;
						}
						try
						{
							// A throwing constructor is reported only as EXCEPTION, with no detail
							// sent back.
							var obj = constructorOpt.Invoke(vals);
							stdOut.Write( SUCCESS );
							WriteNetValue(obj);
						}
						catch( Exception )
						{
							stdOut.Write( EXCEPTION );
						}
					} continue;
					// Invoke a method on a .NET object.
					case INVOKE:
					{
						var baseType = ReadType();
						var argLen = stdIn.ReadByte();
						var types = new Type[ argLen ];
						for(int i = 0; i < argLen; i++)
						{
							types[i] = ReadType();
						}
						var name = ReadString();
						var retType = ReadType();
						var obj = ReadNetValue();
						var vals = new object[ argLen ];
						for(int i = 0; i < argLen; i++)
						{
							vals[i] = ReadNetValue();
						}
						if( baseType == null || retType == null || Array.IndexOf( types, null ) >= 0 )
						{
							stdOut.Write( INVALID_TYPE );
							continue;
						}
						// Return types must match exactly. Naming a base type of the real return
						// type yields INVALID_SIGNATURE.
						var methodOpt = baseType.GetMethod(name, types);
						if( methodOpt == null || methodOpt.ReturnType != retType )
						{
							stdOut.Write( INVALID_SIGNATURE );
							continue;
						}
						try
						{
							var res = methodOpt.Invoke( obj, vals );
							stdOut.Write( SUCCESS );
							WriteNetValue( res );
						}
						catch( Exception )
						{
							stdOut.Write( EXCEPTION );
						}
					} continue;
					// Get a field from a .NET object.
					case GET_FIELD:
					{
						var baseType = ReadType();
						var retType = ReadType();
						var field = ReadString();
						var obj = ReadNetValue();
						if( baseType == null || retType == null )
						{
							stdOut.Write( INVALID_TYPE );
							continue;
						}
						// GetField(string) finds only public fields.
						var fieldOpt = baseType.GetField(field);
						if( fieldOpt == null || fieldOpt.FieldType != retType )
						{
							stdOut.Write( INVALID_SIGNATURE );
							continue;
						}
						try
						{
							var res = fieldOpt.GetValue( obj );
							stdOut.Write( SUCCESS );
							WriteNetValue( res );
						}
						catch( Exception )
						{
							stdOut.Write( EXCEPTION );
						}
					} continue;
					// Set a field from a .NET object.
					case SET_FIELD:
					{
						var baseType = ReadType();
						var valueType = ReadType();
						var field = ReadString();
						var obj = ReadNetValue();
						var val = ReadNetValue();
						if( baseType == null || valueType == null )
						{
							stdOut.Write( INVALID_TYPE );
							continue;
						}
						var fieldOpt = baseType.GetField(field);
						if( fieldOpt == null || fieldOpt.FieldType != valueType )
						{
							stdOut.Write( INVALID_SIGNATURE );
							continue;
						}
						try
						{
							fieldOpt.SetValue( obj, val );
							stdOut.Write( SUCCESS );
						}
						catch( Exception )
						{
							stdOut.Write( EXCEPTION );
						}
					} continue;
					// Garbage collect an object.
					case GC:
					{
						// GC sends no reply, unlike the other operations. The key is a raw Int32
						// without a tag.
						var key = stdIn.ReadInt32();
						var obj = objects[key];
						objects.Remove( key );
						objectsBack.Remove( obj );
					} continue;
					default:
					{
						stdOut.Write( INVALID_OP );
					} continue;
				}
			}
		}

		static Type ReadType()
		{
			var asm = ReadString();
			var type = ReadString();
			try
			{
				// GetType returns null for an unknown name, which callers report as INVALID_TYPE.
				return Assembly.Load(asm).GetType(type);
			}
			catch( FileNotFoundException )
			{
				return null;
			}
		}

		static string ReadString()
		{
			// The length is a character count, not a byte count. ReadChars decodes that many
			// characters with the reader's default UTF-8 encoding.
			var len = stdIn.ReadInt32();
			return new string( stdIn.ReadChars( len ) );
		}

		static object ReadNetValue()
		{
			// Value tags are 4-byte Int32s, while operation and status codes are single bytes.
			var tag = stdIn.ReadInt32();
			switch(tag)
			{
				case 0: return null;
				case 1: return stdIn.ReadSByte();
				case 2: return stdIn.ReadInt16();
				case 3: return stdIn.ReadInt32();
				case 4: return stdIn.ReadInt64();
				case 5: return stdIn.ReadByte();
				case 6: return stdIn.ReadUInt16();
				case 7: return stdIn.ReadUInt32();
				case 8: return stdIn.ReadUInt64();
				case 9: return stdIn.ReadSingle();
				case 10: return stdIn.ReadDouble();
				// Not handled yet.
				case 11:
				case 12:
				case 13:
				case 14:
					throw new Exception();
				case 15: return ReadString();
				default:
					return objects[tag];
			}
		}

		static void WriteNetValue(object obj)
		{
			if( obj == null )
			{
				// The int literal writes a 4-byte tag, which matches the ReadInt32 on the reading
				// side.
				stdOut.Write( 0 );
				return;
			}
			switch(obj)
			{
				case sbyte value:
					stdOut.Write( 1 );
					stdOut.Write( value );
					return;
				case short value:
					stdOut.Write( 2 );
					stdOut.Write( value );
					return;
				case int value:
					stdOut.Write( 3 );
					stdOut.Write( value );
					return;
				case long value:
					stdOut.Write( 4 );
					stdOut.Write( value );
					return;
				case byte value:
					stdOut.Write( 5 );
					stdOut.Write( value );
					return;
				case ushort value:
					stdOut.Write( 6 );
					stdOut.Write( value );
					return;
				case uint value:
					stdOut.Write( 7 );
					stdOut.Write( value );
					return;
				case ulong value:
					stdOut.Write( 8 );
					stdOut.Write( value );
					return;
				case float value:
					stdOut.Write( 9 );
					stdOut.Write( value );
					return;
				case double value:
					stdOut.Write( 10 );
					stdOut.Write( value );
					return;
				case string value:
					stdOut.Write( 15 );
					// Strings use the same shape that ReadString consumes: tag 15, an Int32
					// character count, then the characters.
					stdOut.Write( value.Length );
					stdOut.Write( value.ToCharArray() );
					return;
				default:
					// No separate tag is written here, because the key itself, 16 or more, serves
					// as the tag.
					stdOut.Write( AddValue(obj) );
					return;
			}
		}

		// Packet types
		const byte BOOT = 0xFF;
		const byte NEW_OBJ = 1;
		const byte INVOKE = 2;
		const byte GET_FIELD = 5;
		const byte SET_FIELD = 6;
		const byte GC = 7;

		// Response types
		const byte SUCCESS = 0;
		/// <summary>
		/// These constants are bytes, so Write emits one byte for each status.
		/// </summary>
		const byte INVALID_SIGNATURE = 1;
		const byte INVALID_TYPE = 2;
		const byte INVALID_OP = 3;
		const byte EXCEPTION = 4;

		/// <summary>
		/// Both fields stay null until Main assigns them.
		/// </summary>
		private static BinaryWriter stdOut;
		private static BinaryReader stdIn;
	}
}
