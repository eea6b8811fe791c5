/*
 * Describes a set of remote members for an interactive session: an endpoint that takes RdVoid and
 * answers with an RdFsiSessionInfo, and two boolean properties. The public constructor creates
 * each member with its value serializers. The private constructor checks the members, sets
 * OptimizeNested on both properties and registers all three as named bindable children. Read and
 * Write carry the id and then the three members in a fixed order that both must share.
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
	public class RdFSharpInteractiveHost : RdBindableBase
	{
		//fields
		[NotNull] private readonly RdEndpoint<RdVoid, RdFsiSessionInfo> _RequestNewFsiSessionInfo;
		[NotNull] private readonly RdProperty<bool> _MoveCaretOnSendLine;
		[NotNull] private readonly RdProperty<bool> _CopyRecentToEditor;
		//public fields
		[NotNull] public RdEndpoint<RdVoid, RdFsiSessionInfo> RequestNewFsiSessionInfo => _RequestNewFsiSessionInfo;
		/// <summary>
		/// Exposed as IRdProperty rather than the concrete RdProperty field.
		/// </summary>
		[NotNull] public IRdProperty<bool> MoveCaretOnSendLine => _MoveCaretOnSendLine;
		[NotNull] public IRdProperty<bool> CopyRecentToEditor => _CopyRecentToEditor;
		
		//primary constructor
		private RdFSharpInteractiveHost(
			[NotNull] RdEndpoint<RdVoid, RdFsiSessionInfo> requestNewFsiSessionInfo,
			[NotNull] RdProperty<bool> moveCaretOnSendLine,
			[NotNull] RdProperty<bool> copyRecentToEditor
		) {
			// Each member is required; a null from a caller or from Read throws before any field
			// is set.
			if (requestNewFsiSessionInfo == null) throw new ArgumentNullException(nameof(requestNewFsiSessionInfo));
			if (moveCaretOnSendLine == null) throw new ArgumentNullException(nameof(moveCaretOnSendLine));
			if (copyRecentToEditor == null) throw new ArgumentNullException(nameof(copyRecentToEditor));
			
			_RequestNewFsiSessionInfo = requestNewFsiSessionInfo;
			_MoveCaretOnSendLine = moveCaretOnSendLine;
			_CopyRecentToEditor = copyRecentToEditor;
			// Only the two bool properties get OptimizeNested; the endpoint is left as built.
			_MoveCaretOnSendLine.OptimizeNested = true;
			_CopyRecentToEditor.OptimizeNested = true;
			// Child names match the labels printed by Print.
			BindableChildren.Add(new KeyValuePair<string, object>("requestNewFsiSessionInfo", _RequestNewFsiSessionInfo));
			BindableChildren.Add(new KeyValuePair<string, object>("moveCaretOnSendLine", _MoveCaretOnSendLine));
			BindableChildren.Add(new KeyValuePair<string, object>("copyRecentToEditor", _CopyRecentToEditor));
		}
		//secondary constructor
		public RdFSharpInteractiveHost() : this(
			new RdEndpoint<RdVoid, RdFsiSessionInfo>(Serializers.ReadVoid, Serializers.WriteVoid, RdFsiSessionInfo.Read, RdFsiSessionInfo.Write),
			new RdProperty<bool>(Serializers.ReadBool, Serializers.WriteBool),
			new RdProperty<bool>(Serializers.ReadBool, Serializers.WriteBool)
		) {
		}
		
		//pretty print
		public override void Print(PrettyPrinter printer)
		{
			printer.Println("RdFSharpInteractiveHost (");
			using (printer.IndentCookie())
			{
				printer.Print("requestNewFsiSessionInfo = "); _RequestNewFsiSessionInfo.PrintEx(printer); printer.Println();
				printer.Print("moveCaretOnSendLine = "); _MoveCaretOnSendLine.PrintEx(printer); printer.Println();
				printer.Print("copyRecentToEditor = "); _CopyRecentToEditor.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			// Reuses Print with a single-line printer, so the string form follows the same layout.
			Print(printer);
			return printer.ToString();
		}
		//custom serializers
		public static CtxReadDelegate<RdFSharpInteractiveHost> Read = (ctx, reader) => 
		{
			// The id comes first, matching Write; the endpoint and then the two properties follow
			// in Write's order, and swapping two reads would misread the stream.
			var id = RdId.Read(reader);
			var _requestNewFsiSessionInfo = RdEndpoint<RdVoid, RdFsiSessionInfo>.Read(ctx, reader, Serializers.ReadVoid, Serializers.WriteVoid, RdFsiSessionInfo.Read, RdFsiSessionInfo.Write);
			var _moveCaretOnSendLine = RdProperty<bool>.Read(ctx, reader, Serializers.ReadBool, Serializers.WriteBool);
			var _copyRecentToEditor = RdProperty<bool>.Read(ctx, reader, Serializers.ReadBool, Serializers.WriteBool);
			// The private constructor re-applies the null checks, the OptimizeNested flags and the
			// child registration to the read members.
			var _result = new RdFSharpInteractiveHost(_requestNewFsiSessionInfo, _moveCaretOnSendLine, _copyRecentToEditor);
			// Attaches the id read at the start to the new instance.
			return _result.WithId(id);
		};
		
		
		public static CtxWriteDelegate<RdFSharpInteractiveHost> Write = (ctx, writer, value) => 
		{
			// Emits the id and then the members in the order that Read consumes them.
			value.RdId.Write(writer);
			RdEndpoint<RdVoid, RdFsiSessionInfo>.Write(ctx, writer, value._RequestNewFsiSessionInfo);
			RdProperty<bool>.Write(ctx, writer, value._MoveCaretOnSendLine);
			RdProperty<bool>.Write(ctx, writer, value._CopyRecentToEditor);
		};
	}
}
