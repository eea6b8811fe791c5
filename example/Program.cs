// The start: plays the IDE host with the dotCover plug-in; see README.md for its commands.
public static class Program
{
  public static int Main(string[] args) =>
    IdeShell.ShellConsole.Main(args, typeof(JetBrains.dotCover.Interactive.Core.ZoneMarker).Assembly);
}
