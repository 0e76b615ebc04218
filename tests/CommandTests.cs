/*
 * Types every cos_ console command, in sorted order, into a running host and lists each one that
 * adds an error to the command log.
 */
using StardewValley;
using Xunit;

namespace Tests;

public class CommandTests
{
    [Fact]
    public void EveryRegisteredCommandRunsWhenTyped()
    {
        GameThread.Run(host =>
        {
            var commands = host.Mod.Helper.ConsoleCommands;
            var failed = new List<string>();
            foreach (string name in commands.Documentation.Keys.Where(name => name.StartsWith("cos_")).Order())
            {
                int errors = commands.Errors.Count;
                host.Execute(name);
                // A command may open a menu, and clearing it here stops the next command from
                // running with that menu open.
                Game1.activeClickableMenu = null;
                if (commands.Errors.Count > errors)
                    failed.Add($"{name}: {commands.Errors[^1].GetType().Name}: {commands.Errors[^1].Message}");
            }
            Assert.Empty(failed);
        });
    }
}
