/*
 * Each test starts the program through Bridge, usually boots it, and drives one operation by its
 * code: 1 makes an object, 2 calls a method, 5 and 6 get and set a field, 7 releases a key. A
 * reply code of 0 is followed by a value, which ReadValue reads. Any other code comes alone, so no
 * value is read after it. Object keys handed back are passed into later messages as targets or
 * arguments.
 */
using Xunit;
namespace main
{
	/// <summary>
	/// One test a job of the bridge, each through the running program.
	/// </summary>
	public class ProgramTests
	{
		const string BuilderType = "System.Text.StringBuilder";
		const string StringType = "System.String";
		const string IntType = "System.Int32";
		const string LongType = "System.Int64";
		const string ObjectType = "System.Object";
		/// <summary>
		/// A struct; the field tests show that a stored tuple is changed in place through its key.
		/// </summary>
		const string TupleType = "System.ValueTuple`2[System.Int32,System.Int32]";
		/// <summary>
		/// Generic arguments go in square brackets after the backtick arity, the form type lookup
		/// by name expects.
		/// </summary>
		const string ListType = "System.Collections.Generic.List`1[System.Object]";

		[Fact]
		public void HandshakeSendsBootAroundTheAnswerAndAWrongAnswerEndsTheProgram()
		{
			// A right answer boots cleanly, while a second program answered "00" must exit with a
			// failure code.
			Bridge.Booted().Dispose();
			using var bridge = new Bridge();
			Assert.Equal( 0xFF, bridge.ReadByte() );
			bridge.SendText( "00\n" );
			Assert.True( bridge.Dies() );
		}

		[Fact]
		public void NewObjectGivesAKeyOrInvalidSignature()
		{
			using var bridge = Bridge.Booted();
			Assert.Equal( 1, bridge.New( BuilderType, [ LongType ], 1L ) );
			Assert.Equal( 2, bridge.New( "NoSuchType", [] ) );
			// StringBuilder has an int constructor, but -1 makes it throw, which gives 4 rather
			// than 1.
			Assert.Equal( 4, bridge.New( BuilderType, [ IntType ], -1 ) );
			Assert.Equal( 0, bridge.New( BuilderType, [ StringType ], "a" ) );
			// Tags below 16 mark value kinds, so a key is always 16 or more.
			Assert.True( Assert.IsType<Ref>( bridge.ReadValue() ).Key >= 16 );
		}

		[Fact]
		public void InvokeCallsMethodsAndChecksTheReturnType()
		{
			using var bridge = Bridge.Booted();
			bridge.New( BuilderType, [ StringType ], "a" );
			var builder = bridge.ReadValue();
			// Append returns StringBuilder, not Object, so the declared return type must match
			// exactly or the reply is 1.
			Assert.Equal( 1, bridge.Invoke( BuilderType, "Append", [ StringType ], ObjectType, builder, "b" ) );
			Assert.Equal( 4, bridge.Invoke( IntType, "Parse", [ StringType ], IntType, null, "x" ) );
			Assert.Equal( 0, bridge.Invoke( BuilderType, "Append", [ StringType ], BuilderType, builder, "b" ) );
			// The same builder comes back under the same key.
			Assert.Equal( builder, bridge.ReadValue() );
			Assert.Equal( 0, bridge.Invoke( BuilderType, "ToString", [], StringType, builder ) );
			Assert.Equal( "ab", bridge.ReadValue() );
			Assert.Equal( 0, bridge.Invoke( "System.Math", "Max", [ LongType, LongType ], LongType, null, 3L, 5L ) );
			Assert.Equal( 5L, bridge.ReadValue() );
		}

		[Fact]
		public void GetFieldReadsAStaticFieldAndChecksItsType()
		{
			using var bridge = Bridge.Booted();
			Assert.Equal( 1, bridge.Field( 5, IntType, LongType, "MaxValue", null ) );
			// Item1 is an instance field, and a null target gives 4.
			Assert.Equal( 4, bridge.Field( 5, TupleType, IntType, "Item1", null ) );
			Assert.Equal( 0, bridge.Field( 5, IntType, IntType, "MaxValue", null ) );
			Assert.Equal( int.MaxValue, bridge.ReadValue() );
		}

		[Fact]
		public void SetFieldWritesAFieldAndChecksItsType()
		{
			using var bridge = Bridge.Booted();
			bridge.New( TupleType, [ IntType, IntType ], 1, 2 );
			var tuple = bridge.ReadValue();
			Assert.Equal( 1, bridge.Field( 6, TupleType, LongType, "Item1", tuple, 7L ) );
			Assert.Equal( 0, bridge.Field( 6, TupleType, IntType, "Item1", tuple, 7 ) );
			Assert.Equal( 0, bridge.Field( 5, TupleType, IntType, "Item1", tuple ) );
			Assert.Equal( 7, bridge.ReadValue() );
		}

		[Fact]
		public void GcReleasesAKeySoTheObjectComesBackUnderANewOne()
		{
			using var bridge = Bridge.Booted();
			bridge.New( ListType, [] );
			var list = bridge.ReadValue();
			bridge.New( BuilderType, [] );
			var builder = bridge.ReadValue();
			Assert.Equal( 0, bridge.Invoke( ListType, "Add", [ ObjectType ], "System.Void", list, builder ) );
			// A Void return still replies 0, with a null value.
			Assert.Null( bridge.ReadValue() );
			Assert.Equal( 0, bridge.Invoke( ListType, "get_Item", [ IntType ], ObjectType, list, 0 ) );
			Assert.Equal( builder, bridge.ReadValue() );
			// Sent without reading a reply, because release answers nothing.
			bridge.Send( w =>
			{
				w.Write( (byte)7 );
				w.Write( ((Ref)builder).Key );
			} );
			Assert.Equal( 0, bridge.Invoke( ListType, "get_Item", [ IntType ], ObjectType, list, 0 ) );
			// The list still holds the builder, but its released key is not reused for it.
			Assert.NotEqual( builder, bridge.ReadValue() );
		}

		[Fact]
		public void UnknownOperationGivesInvalidOp()
		{
			using var bridge = Bridge.Booted();
			Assert.Equal( 3, bridge.Ask( w => w.Write( (byte)9 ) ) );
			// After an unknown operation the program keeps answering.
			Assert.Equal( 0, bridge.Field( 5, IntType, IntType, "MaxValue", null ) );
		}

		[Fact]
		public void StringWithASurrogatePairComesBackWhole()
		{
			using var bridge = Bridge.Booted();
			// The emoji is a surrogate pair, so the length sent back counts it as two chars.
			bridge.New( BuilderType, [ StringType ], "a😀b" );
			Assert.Equal( 0, bridge.Invoke( BuilderType, "ToString", [], StringType, bridge.ReadValue() ) );
			Assert.Equal( "a😀b", bridge.ReadValue() );
		}

		[Fact]
		public void EqualObjectsGetTheirOwnKeys()
		{
			using var bridge = Bridge.Booted();
			bridge.New( TupleType, [ IntType, IntType ], 1, 2 );
			var first = bridge.ReadValue();
			bridge.New( TupleType, [ IntType, IntType ], 1, 2 );
			var second = bridge.ReadValue();
			Assert.NotEqual( first, second );
			bridge.Field( 6, TupleType, IntType, "Item1", second, 7 );
			bridge.Field( 5, TupleType, IntType, "Item1", first );
			// Changing the second tuple leaves the first one's Item1 at 1.
			Assert.Equal( 1, bridge.ReadValue() );
		}
	}
}
