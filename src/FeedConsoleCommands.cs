namespace FeedLikeGrandma
{
    /// <summary>
    /// Console commands of the mod. The reference export writes the generated reference YAML next
    /// to the rules file and prints the path, or the reason it could not.
    /// </summary>
    internal static class FeedConsoleCommands
    {
        internal const string WriteReferenceCommand = "flg_writereference";

        internal static void Register()
        {
            new Terminal.ConsoleCommand(WriteReferenceCommand, "Writes the FeedLikeGrandma reference YAML next to feed.yml.", args =>
            {
                try
                {
                    args.Context.AddString(FeedLikeGrandmaPlugin.TryWriteReferenceConfigurationFile(out string path, out string error)
                        ? "FeedLikeGrandma reference YAML written to " + path
                        : "FeedLikeGrandma reference YAML not written: " + error);
                }
                catch (System.Exception e)
                {
                    args.Context.AddString("FeedLikeGrandma reference YAML not written: " + e.Message);
                }
            });
        }
    }
}
