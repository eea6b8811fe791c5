/*
 * Checks the F# protocol model in two ways. The first test uses a shell that opens a solution and
 * then prints, reads, writes, watches and fires model members by path. It shows that the model's
 * values live only as long as the opened solution. The second test serializes the model's value
 * types with their static Write and Read methods and shows that a round trip is lossless and keeps
 * its order.
 */
using System;
using System.Collections.Generic;
using JetBrains.Platform.RdFramework;
using JetBrains.Rider.Model;
using Xunit;

namespace Tests
{
  public class FSharpModelTests
  {
    [Fact]
    public void TheFSharpModelLivesUnderTheOpenSolutionAndCarriesTheFrontEndsValues()
    {
      using (var shell = new TestShell())
      {
        shell.Run("open Sample.sln");
        var printed = shell.Run("rd print RdFSharpModel");
        // Printing nests members with two-space indentation and shows signals and endpoints by
        // their type rather than by a value.
        Assert.StartsWith("RdFSharpModel (\n  fSharpInteractiveHost = RdFSharpInteractiveHost (\n", printed);
        Assert.Contains("\n    moveCaretOnSendLine = False\n", printed);
        Assert.Contains("\n    fileChecked = RdSignal<String>\n", printed);
        Assert.Contains("\n    getSourceCache = RdEndpoint<String, RdFSharpSource>\n", printed);

        // Paths are accepted with or without the Rd prefix on the model name, as the next lines
        // mix both forms.
        Assert.Equal("False", shell.Run("rd get FSharpModel.FSharpInteractiveHost.MoveCaretOnSendLine"));
        shell.Run("rd set FSharpModel.FSharpInteractiveHost.MoveCaretOnSendLine true");
        Assert.Equal("True", shell.Run("rd get RdFSharpModel.FSharpInteractiveHost.MoveCaretOnSendLine"));
        Assert.Contains("moveCaretOnSendLine = True", shell.Run("rd print RdFSharpModel.FSharpInteractiveHost"));

        // The watch is set before firing so that the fired signal shows up in the log as an [rd]
        // line.
        shell.Run("rd watch FSharpModel.FSharpCompilerServiceHost.FileChecked");
        shell.Run("rd fire FSharpModel.FSharpCompilerServiceHost.FileChecked Program.fs");
        Assert.Contains("[rd] FSharpModel.FSharpCompilerServiceHost.FileChecked Program.fs", shell.Log);

        // the model belongs to the solution: a new one does not know the old one's values
        shell.Run("close");
        shell.Run("open Sample.sln");
        Assert.Equal("False", shell.Run("rd get FSharpModel.FSharpInteractiveHost.MoveCaretOnSendLine"));
      }
    }

    [Fact]
    public void TheModelsValueTypesRoundTripThroughTheirOwnReadAndWrite()
    {
      // The timestamp's kind is set to UTC explicitly because the read-back value is checked to
      // keep that kind.
      var source = new RdFSharpSource("let x = 1\nprintfn \"%d\" x", new DateTime(2024, 3, 1, 12, 30, 15, DateTimeKind.Utc));
      // The trailing empty string checks that empty entries in the argument list survive the round
      // trip.
      var session = new RdFsiSessionInfo("/usr/lib/fsi.exe", new List<string> { "--nologo", "--readline-", "" }, true);
      var ctx = new SerializationCtx();
      var writer = new UnsafeWriter();
      RdFSharpSource.Write(ctx, writer, source);
      RdFsiSessionInfo.Write(ctx, writer, session);
      // A null nullable source and a trailing int check that the reader consumes exactly the bytes
      // each writer produced, in order.
      RdFSharpCompilerServiceHost.WriteRdFSharpSourceNullable(ctx, writer, null);
      writer.Write(42);

      var reader = new UnsafeReader(writer.ToArray());
      var readSource = RdFSharpSource.Read(ctx, reader);
      var readSession = RdFsiSessionInfo.Read(ctx, reader);
      Assert.Null(RdFSharpCompilerServiceHost.ReadRdFSharpSourceNullable(ctx, reader));
      Assert.Equal(42, reader.ReadInt());

      Assert.Equal(source, readSource);
      Assert.Equal(DateTimeKind.Utc, readSource.Timestamp.Kind);
      Assert.Equal(session, readSession);
      // Equal hashes, plus inequality against a shorter argument list, show that equality compares
      // the list contents.
      Assert.Equal(session.GetHashCode(), readSession.GetHashCode());
      Assert.NotEqual(session, new RdFsiSessionInfo("/usr/lib/fsi.exe", new List<string> { "--nologo" }, true));
      Assert.Equal(session.ToString(), readSession.ToString());
    }
  }
}
