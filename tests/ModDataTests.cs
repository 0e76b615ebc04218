/*
 * Checks the mod's data and the source that refers to it. Data loads without warnings, literal
 * translation keys have texts, literal asset paths exist, items and stock shelves match each
 * other, and each supplier shop offers five distinct items of its categories. The source checks
 * scan the .cs files under src, skipping obj output.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CommercializationOfStardewValley;
using CommercializationOfStardewValley.Services;
using StardewModdingAPI;
using Xunit;

namespace Tests;

/// <summary>The mod folder the jobs read: data, translations and assets.</summary>
public class ModDataTests
{
    /// <summary>
    /// Walks up from the test output folder to the first ancestor holding src/Mod.csproj and
    /// returns that src folder.
    /// </summary>
    private static string SourceFolder
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Mod.csproj")))
                dir = dir.Parent!;
            return Path.Combine(dir.FullName, "src");
        }
    }

    /// <summary>
    /// Yields each distinct value of capture group 1 across all source files outside obj folders,
    /// so each pattern must capture the literal in its first group.
    /// </summary>
    private static IEnumerable<string> SourceLiterals(string pattern)
        => Directory.EnumerateFiles(SourceFolder, "*.cs", SearchOption.AllDirectories)
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), pattern).Select(match => match.Groups[1].Value))
            .Distinct();

    [Fact]
    public void DataLoadsWithNoWarning()
    {
        GameThread.Run(host =>
        {
            var log = new StringWriter();
            // A separate monitor writing to its own writer, with debug mode on, so this load's
            // warnings and errors are seen apart from the boot log.
            var monitor = new FilteredMonitor(new ModMonitor("data") { Output = log }, new ModConfig { DebugMode = true });
            var data = new DataService(host.Mod.Helper, monitor);

            data.Load();

            Assert.NotEmpty(data.Items);
            Assert.DoesNotContain("[WARN", log.ToString());
            Assert.DoesNotContain("[ERROR", log.ToString());
        });
    }

    [Fact]
    public void EveryLiteralKeyHasAText()
    {
        GameThread.Run(_ =>
        {
            var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(SourceFolder, "i18n", "default.json")))!;
            // Matches I18n.Get or I18n.Has called with a plain string literal first; keys built at
            // run time are not checked. A key fails if it is missing, blank, or its text is the
            // key itself.
            string[] untranslated = SourceLiterals(@"I18n\.(?:Get|Has)\(""([^""]+)""\s*[,)]")
                .Where(key => !texts.TryGetValue(key, out string? text) || string.IsNullOrWhiteSpace(text) || text == key)
                .ToArray();
            Assert.Empty(untranslated);
        });
    }

    [Fact]
    public void EveryAssetPathTheCodeLoadsExists()
    {
        GameThread.Run(host =>
        {
            // A screen's texture under assets/ui is loaded in the player's language: its "_zh" file is the last resort.
            bool Exists(string path) => File.Exists(Path.Combine(host.Mod.Helper.DirectoryPath, path))
                || path.StartsWith("assets/ui/") && path.EndsWith(".png") && File.Exists(Path.Combine(host.Mod.Helper.DirectoryPath, path[..^4] + "_zh.png"));
            // Matches quoted literals under assets/ that end in an extension; literals with
            // braces, as in interpolated paths, are left out.
            string[] missing = SourceLiterals(@"""(assets/[^""{}]+\.[a-z0-9]+)""")
                .Where(path => !Exists(path))
                .ToArray();
            Assert.Empty(missing);
        });
    }

    [Fact]
    public void EveryItemFitsAShelfAndEveryStockShelfTakesAnItem()
    {
        GameThread.Run(_ =>
        {
            DataService data = ServiceHub.Active!.Data;
            // Shelves with zero capacity hold no stock, so only shelves with positive capacity
            // take part in either direction of the check.
            var stockShelves = data.Shelves.Values.Where(shelf => shelf.Capacity > 0).ToList();
            // An item naming shelves goes on those; one naming none goes on each shelf that allows its category.
            bool Fits(CommercializationOfStardewValley.Models.ShelfDef shelf, CommercializationOfStardewValley.Models.CosItemDef item)
                => item.AllowedShelfIds.Length > 0 ? item.AllowedShelfIds.Contains(shelf.Id, StringComparer.OrdinalIgnoreCase) : shelf.AllowedCategories.Contains(item.Category);

            Assert.Empty(data.Items.Values.Where(item => !stockShelves.Any(shelf => Fits(shelf, item))).Select(item => item.Id));
            Assert.Empty(stockShelves.Where(shelf => !data.Items.Values.Any(item => Fits(shelf, item))).Select(shelf => shelf.Id));
        });
    }

    [Fact]
    public void EverySupplierShopShowsFiveDistinctItemsOfItsCategories()
    {
        GameThread.Run(_ =>
        {
            ServiceHub services = ServiceHub.Active!;
            foreach (var shop in services.Data.SupplierShops.Values)
            {
                var items = services.Store.GetSupplierShopSlots(shop).Select(slot => services.Data.Items[slot.ItemId]).ToList();
                // Ids are compared ignoring case, so two slots whose ids differ only in case count
                // as one item.
                Assert.Equal(5, items.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
                Assert.All(items, item => Assert.Contains(item.Category.ToString(), shop.Categories));
            }
        });
    }
}
