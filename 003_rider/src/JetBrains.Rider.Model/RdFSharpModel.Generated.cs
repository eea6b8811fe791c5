/*
 * Groups the interactive host and the compiler service host under one protocol extension, which a
 * Solution hands out. The private constructor checks both hosts and registers them as bindable
 * children. RegisterDeclaredTypesSerializers gives the serializer registry the read and write
 * pairs for the four types used by these hosts, then registers IdeRoot's serializers through
 * RegisterToplevelOnce.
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
using JetBrains.Rider.Model;

namespace JetBrains.Rider.Model
{
	public class RdFSharpModel : RdExtBase
	{
		//public fields
		[NotNull] public RdFSharpInteractiveHost FSharpInteractiveHost { get; private set; }
		[NotNull] public RdFSharpCompilerServiceHost FSharpCompilerServiceHost { get; private set; }
		
		//primary constructor
		private RdFSharpModel(
			[NotNull] RdFSharpInteractiveHost fSharpInteractiveHost,
			[NotNull] RdFSharpCompilerServiceHost fSharpCompilerServiceHost
		) {
			if (fSharpInteractiveHost == null) throw new ArgumentNullException(nameof(fSharpInteractiveHost));
			if (fSharpCompilerServiceHost == null) throw new ArgumentNullException(nameof(fSharpCompilerServiceHost));
			
			FSharpInteractiveHost = fSharpInteractiveHost;
			FSharpCompilerServiceHost = fSharpCompilerServiceHost;
			// Registered under the same names that Print uses.
			BindableChildren.Add(new KeyValuePair<string, object>("fSharpInteractiveHost", FSharpInteractiveHost));
			BindableChildren.Add(new KeyValuePair<string, object>("fSharpCompilerServiceHost", FSharpCompilerServiceHost));
		}
		//secondary constructor
		internal RdFSharpModel() : this(
			new RdFSharpInteractiveHost(),
			new RdFSharpCompilerServiceHost()
		) {
		}
		
		//pretty print
		public override void Print(PrettyPrinter printer)
		{
			printer.Println("RdFSharpModel (");
			using (printer.IndentCookie())
			{
				printer.Print("fSharpInteractiveHost = "); FSharpInteractiveHost.PrintEx(printer); printer.Println();
				printer.Print("fSharpCompilerServiceHost = "); FSharpCompilerServiceHost.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		/// <summary>
		/// Fixed constant reported to the base class as this model's serialization hash.
		/// </summary>
		protected override long SerializationHash => 710461470309051461L;
		protected override Action<ISerializers> Register => RegisterDeclaredTypesSerializers;
		/// <summary>
		/// Registers each pair of Read and Write delegates, so the hosts and the two value types
		/// can be read and written by type.
		/// </summary>
		public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
		{
			serializers.Register(RdFSharpInteractiveHost.Read, RdFSharpInteractiveHost.Write);
			serializers.Register(RdFSharpCompilerServiceHost.Read, RdFSharpCompilerServiceHost.Write);
			serializers.Register(RdFsiSessionInfo.Read, RdFsiSessionInfo.Write);
			serializers.Register(RdFSharpSource.Read, RdFSharpSource.Write);
			// Delegates IdeRoot's own serializers to IdeRoot.RegisterDeclaredTypesSerializers
			// through RegisterToplevelOnce.
			serializers.RegisterToplevelOnce(typeof(IdeRoot), IdeRoot.RegisterDeclaredTypesSerializers);
		}
	}
	/// <summary>
	/// <p>Conveniently gets <see cref="RdFSharpModel"/> protocol instance from <see cref="Solution"/></p>
	/// </summary>
	public static class SolutionRdFSharpModelEx
	{
		[NotNull]
		public static RdFSharpModel GetRdFSharpModel([NotNull]this Solution solution)
		{
			// The constructor is internal, so code outside this assembly gets the model here,
			// under the key "rdFSharpModel", with the factory passed to GetOrCreateExtension.
			return solution.GetOrCreateExtension("rdFSharpModel", () => new RdFSharpModel());
		}
	}
}
