/*
 * Holds a path, an ordered list of string arguments and a flag. It has value equality over all
 * three, a combined hash, printing, and a read/write format of the path, then the list, then the
 * flag.
 */
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Rider.Model
{
	public class RdFsiSessionInfo : IPrintable, IEquatable<RdFsiSessionInfo>
	{
		//public fields
		[NotNull] public string FsiPath { get; private set; }
		[NotNull] public List<string> Args { get; private set; }
		public bool FixArgsForAttach { get; private set; }
		
		//primary constructor
		public RdFsiSessionInfo(
			[NotNull] string fsiPath,
			[NotNull] List<string> args,
			bool fixArgsForAttach
		) {
			if (fsiPath == null) throw new ArgumentNullException(nameof(fsiPath));
			if (args == null) throw new ArgumentNullException(nameof(args));
			
			FsiPath = fsiPath;
			// Stores the caller's list itself rather than a copy, so later changes to that list
			// show through Args.
			Args = args;
			FixArgsForAttach = fixArgsForAttach;
		}
		
		//equals trait
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if(obj.GetType() != GetType()) return false;
			return Equals((RdFsiSessionInfo) obj);
		}
		public bool Equals(RdFsiSessionInfo other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// Args are compared element by element in order, so the same arguments in a different
			// order are not equal.
			return FsiPath == other.FsiPath && Args.SequenceEqual(other.Args) && FixArgsForAttach == other.FixArgsForAttach;
		}
		//hash code trait
		public override int GetHashCode()
		{
			unchecked
			{
				var hash = 0;
				// Builds the hash as ((path hash)*31 + args hash)*31 + flag hash, and unchecked
				// lets it wrap on overflow.
				hash = hash * 31 + FsiPath.GetHashCode();
				hash = hash * 31 + JetBrains.Util.Collections.Collections.GetHashCode(Args);
				hash = hash * 31 + FixArgsForAttach.GetHashCode();
				return hash;
			}
		}
		//pretty print
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdFsiSessionInfo (");
			using (printer.IndentCookie())
			{
				printer.Print("fsiPath = "); FsiPath.PrintEx(printer); printer.Println();
				printer.Print("args = "); Args.PrintEx(printer); printer.Println();
				printer.Print("fixArgsForAttach = "); FixArgsForAttach.PrintEx(printer); printer.Println();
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
		public static CtxReadDelegate<RdFsiSessionInfo> Read = (ctx, reader) => 
		{
			var _fsiPath = reader.ReadString();
			// Reads the path, the list and the flag in the order that Write emits them; a null
			// path or list is then rejected by the constructor.
			var _args = ReadStringList(ctx, reader);
			var _fixArgsForAttach = reader.ReadBool();
			return new RdFsiSessionInfo(_fsiPath, _args, _fixArgsForAttach);
		};
		
		/// <summary>
		/// Builds a list reader from the string reader; WriteStringList below is its matching
		/// writer.
		/// </summary>
		public static CtxReadDelegate<List<string>> ReadStringList = SerializersEx.List(Serializers.ReadString);
		
		public static CtxWriteDelegate<RdFsiSessionInfo> Write = (ctx, writer, value) => 
		{
			writer.Write(value.FsiPath);
			WriteStringList(ctx, writer, value.Args);
			writer.Write(value.FixArgsForAttach);
		};
		
		public static CtxWriteDelegate<List<string>> WriteStringList = SerializersEx.List(Serializers.WriteString);
	}
}
