/*
 * Describes a set of remote members shared over the rd protocol: two string signals, an endpoint
 * from a string to a DateTime, an endpoint from a string to an RdFSharpSource that may be null,
 * and an endpoint taking RdVoid and answering with a string. The public constructor builds each
 * member with its value serializers and passes them to the private constructor, which checks,
 * configures and registers them as bindable children. Read rebuilds the same set from a stream
 * through that private constructor, and Write emits it. Read and Write must keep one member order.
 * The nullable source delegates are shared by the public constructor and Read.
 */
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Util;
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Rider.Model
{
	public class RdFSharpCompilerServiceHost : RdBindableBase
	{
		//fields
		[NotNull] private readonly RdSignal<string> _FileChecked;
		[NotNull] private readonly RdSignal<string> _ProjectChecked;
		[NotNull] private readonly RdEndpoint<string, DateTime> _GetLastModificationStamp;
		[NotNull] private readonly RdEndpoint<string, RdFSharpSource> _GetSourceCache;
		[NotNull] private readonly RdEndpoint<RdVoid, string> _DumpSingleProjectMapping;
		//public fields
		[NotNull] public ISource<string> FileChecked => _FileChecked;
		/// <summary>
		/// Exposed only as ISource, so outside code gets the source view of the signal rather than
		/// the RdSignal field itself.
		/// </summary>
		[NotNull] public ISource<string> ProjectChecked => _ProjectChecked;
		[NotNull] public RdEndpoint<string, DateTime> GetLastModificationStamp => _GetLastModificationStamp;
		/// <summary>
		/// Answers with an RdFSharpSource or null for a string key, since this endpoint alone is
		/// built with nullable serializers.
		/// </summary>
		[NotNull] public RdEndpoint<string, RdFSharpSource> GetSourceCache => _GetSourceCache;
		[NotNull] public RdEndpoint<RdVoid, string> DumpSingleProjectMapping => _DumpSingleProjectMapping;
		
		//primary constructor
		private RdFSharpCompilerServiceHost(
			[NotNull] RdSignal<string> fileChecked,
			[NotNull] RdSignal<string> projectChecked,
			[NotNull] RdEndpoint<string, DateTime> getLastModificationStamp,
			[NotNull] RdEndpoint<string, RdFSharpSource> getSourceCache,
			[NotNull] RdEndpoint<RdVoid, string> dumpSingleProjectMapping
		) {
			// Every member is required; a null from a caller or from Read fails here before any
			// field is assigned.
			if (fileChecked == null) throw new ArgumentNullException(nameof(fileChecked));
			if (projectChecked == null) throw new ArgumentNullException(nameof(projectChecked));
			if (getLastModificationStamp == null) throw new ArgumentNullException(nameof(getLastModificationStamp));
			if (getSourceCache == null) throw new ArgumentNullException(nameof(getSourceCache));
			if (dumpSingleProjectMapping == null) throw new ArgumentNullException(nameof(dumpSingleProjectMapping));
			
			_FileChecked = fileChecked;
			_ProjectChecked = projectChecked;
			_GetLastModificationStamp = getLastModificationStamp;
			_GetSourceCache = getSourceCache;
			_DumpSingleProjectMapping = dumpSingleProjectMapping;
			// Only the two signals are marked Async; the three endpoints keep their default
			// setting.
			_FileChecked.Async = true;
			_ProjectChecked.Async = true;
			// Only the source-cache endpoint accepts a null value, which matches the nullable read
			// and write delegates it was built with.
			_GetSourceCache.ValueCanBeNull = true;
			// Children are registered under the same lowercase names that Print uses, in
			// declaration order.
			BindableChildren.Add(new KeyValuePair<string, object>("fileChecked", _FileChecked));
			BindableChildren.Add(new KeyValuePair<string, object>("projectChecked", _ProjectChecked));
			BindableChildren.Add(new KeyValuePair<string, object>("getLastModificationStamp", _GetLastModificationStamp));
			BindableChildren.Add(new KeyValuePair<string, object>("getSourceCache", _GetSourceCache));
			BindableChildren.Add(new KeyValuePair<string, object>("dumpSingleProjectMapping", _DumpSingleProjectMapping));
		}
		//secondary constructor
		public RdFSharpCompilerServiceHost() : this(
			new RdSignal<string>(Serializers.ReadString, Serializers.WriteString),
			new RdSignal<string>(Serializers.ReadString, Serializers.WriteString),
			new RdEndpoint<string, DateTime>(Serializers.ReadString, Serializers.WriteString, Serializers.ReadDateTime, Serializers.WriteDateTime),
			new RdEndpoint<string, RdFSharpSource>(Serializers.ReadString, Serializers.WriteString, ReadRdFSharpSourceNullable, WriteRdFSharpSourceNullable),
			new RdEndpoint<RdVoid, string>(Serializers.ReadVoid, Serializers.WriteVoid, Serializers.ReadString, Serializers.WriteString)
		) {
		}
		
		//pretty print
		public override void Print(PrettyPrinter printer)
		{
			printer.Println("RdFSharpCompilerServiceHost (");
			// The cookie indents the member lines and restores the level when disposed, so the
			// closing parenthesis prints at the outer level.
			using (printer.IndentCookie())
			{
				printer.Print("fileChecked = "); _FileChecked.PrintEx(printer); printer.Println();
				printer.Print("projectChecked = "); _ProjectChecked.PrintEx(printer); printer.Println();
				printer.Print("getLastModificationStamp = "); _GetLastModificationStamp.PrintEx(printer); printer.Println();
				printer.Print("getSourceCache = "); _GetSourceCache.PrintEx(printer); printer.Println();
				printer.Print("dumpSingleProjectMapping = "); _DumpSingleProjectMapping.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			// Reuses Print with a single-line printer, so the string form and Print share one
			// layout.
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		//custom serializers
		public static CtxReadDelegate<RdFSharpCompilerServiceHost> Read = (ctx, reader) => 
		{
			// The id is read first because Write emits RdId before the members; every later read
			// must follow Write's order exactly, or the stream is misread.
			var id = RdId.Read(reader);
			var _fileChecked = RdSignal<string>.Read(ctx, reader, Serializers.ReadString, Serializers.WriteString);
			var _projectChecked = RdSignal<string>.Read(ctx, reader, Serializers.ReadString, Serializers.WriteString);
			var _getLastModificationStamp = RdEndpoint<string, DateTime>.Read(ctx, reader, Serializers.ReadString, Serializers.WriteString, Serializers.ReadDateTime, Serializers.WriteDateTime);
			// Uses the nullable source delegates, the same pair as the public constructor, so a
			// null cache value can round-trip.
			var _getSourceCache = RdEndpoint<string, RdFSharpSource>.Read(ctx, reader, Serializers.ReadString, Serializers.WriteString, ReadRdFSharpSourceNullable, WriteRdFSharpSourceNullable);
			var _dumpSingleProjectMapping = RdEndpoint<RdVoid, string>.Read(ctx, reader, Serializers.ReadVoid, Serializers.WriteVoid, Serializers.ReadString, Serializers.WriteString);
			// The private constructor applies the same null checks, Async flags and child
			// registration to the read members as to fresh ones.
			var _result = new RdFSharpCompilerServiceHost(_fileChecked, _projectChecked, _getLastModificationStamp, _getSourceCache, _dumpSingleProjectMapping);
			// Attaches the id read at the start to the rebuilt instance.
			return _result.WithId(id);
		};
		
		/// <summary>
		/// Wraps RdFSharpSource.Read so that null can be read. The Read lambda above looks this
		/// field up only when it runs, so declaring the field after the lambda does not matter.
		/// </summary>
		public static CtxReadDelegate<RdFSharpSource> ReadRdFSharpSourceNullable = SerializersEx.NullableClass(RdFSharpSource.Read);
		
		public static CtxWriteDelegate<RdFSharpCompilerServiceHost> Write = (ctx, writer, value) => 
		{
			// Write order is the id, then the five members in declaration order, which Read
			// mirrors.
			value.RdId.Write(writer);
			RdSignal<string>.Write(ctx, writer, value._FileChecked);
			RdSignal<string>.Write(ctx, writer, value._ProjectChecked);
			RdEndpoint<string, DateTime>.Write(ctx, writer, value._GetLastModificationStamp);
			RdEndpoint<string, RdFSharpSource>.Write(ctx, writer, value._GetSourceCache);
			RdEndpoint<RdVoid, string>.Write(ctx, writer, value._DumpSingleProjectMapping);
		};
		
		/// <summary>
		/// This is the write half of the nullable pair and must stay matched with
		/// ReadRdFSharpSourceNullable.
		/// </summary>
		public static CtxWriteDelegate<RdFSharpSource> WriteRdFSharpSourceNullable = SerializersEx.NullableClass(RdFSharpSource.Write);
	}
}
