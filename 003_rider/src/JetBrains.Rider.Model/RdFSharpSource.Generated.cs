/*
 * Holds an immutable pair of a non-null source string and a DateTime, with value equality, a
 * combined hash, printing and a fixed read/write format of the string followed by the timestamp.
 */
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Util;
using System;
using JetBrains.Annotations;

namespace JetBrains.Rider.Model
{
	public class RdFSharpSource : IPrintable, IEquatable<RdFSharpSource>
	{
		//public fields
		[NotNull] public string Source { get; private set; }
		public DateTime Timestamp { get; private set; }
		
		//primary constructor
		public RdFSharpSource(
			[NotNull] string source,
			DateTime timestamp
		) {
			if (source == null) throw new ArgumentNullException(nameof(source));
			
			Source = source;
			Timestamp = timestamp;
		}
		
		//equals trait
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Needs the exact same runtime type, so an instance of a subclass never equals a base
			// instance.
			if(obj.GetType() != GetType()) return false;
			return Equals((RdFSharpSource) obj);
		}
		public bool Equals(RdFSharpSource other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// Uses string equality for Source and DateTime equality for Timestamp; DateTime
			// equality compares ticks and ignores Kind.
			return Source == other.Source && Timestamp == other.Timestamp;
		}
		//hash code trait
		public override int GetHashCode()
		{
			unchecked
			{
				var hash = 0;
				// Combines the two hashes as Source hash times 31 plus Timestamp hash. For
				// example, hashes 2 and 5 give 2*31+5 = 67; unchecked lets larger values wrap
				// instead of throwing.
				hash = hash * 31 + Source.GetHashCode();
				hash = hash * 31 + Timestamp.GetHashCode();
				return hash;
			}
		}
		//pretty print
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdFSharpSource (");
			using (printer.IndentCookie())
			{
				printer.Print("source = "); Source.PrintEx(printer); printer.Println();
				printer.Print("timestamp = "); Timestamp.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		//custom serializers
		public static CtxReadDelegate<RdFSharpSource> Read = (ctx, reader) => 
		{
			// Reads the string and then the timestamp, the same order in which Write emits them;
			// the constructor then rejects a null string.
			var _source = reader.ReadString();
			var _timestamp = reader.ReadDateTime();
			return new RdFSharpSource(_source, _timestamp);
		};
		
		
		public static CtxWriteDelegate<RdFSharpSource> Write = (ctx, writer, value) => 
		{
			writer.Write(value.Source);
			writer.Write(value.Timestamp);
		};
	}
}
