/*
 * Runs SaveDataService through resets, loads, player and ordinary saves, the game's Saving and
 * Saved events and host ticks, then checks two stored copies of SaveData. One copy is read from
 * the game's save under the key "save-data"; the other is a JSON file under data/saves named after
 * the current save folder. Each copy's PersistenceRevision shows which state reached it, so a test
 * compares revisions instead of whole objects. Every test starts with AfterTheGamesSave, so a hold
 * left by an earlier test cannot change what gets written.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewModdingAPI;
using Xunit;

namespace Tests;

/// <summary>The mod's two copies: the primary copy kept with the game's save, and its own durable file.</summary>
public class SaveDataTests
{
    /// <summary>
    /// Throws NullReferenceException if no hub is active, since the null-forgiving operator only
    /// silences the compiler.
    /// </summary>
    private static SaveDataService Save => ServiceHub.Active!.Save;

    /// <summary>
    /// Path.GetFileName keeps only the save folder's last segment, so each save gets its own file;
    /// the path is relative to the mod folder, as the File.Delete further down shows by combining
    /// it with DirectoryPath.
    /// </summary>
    private static string DurablePath => $"data/saves/{Path.GetFileName(Constants.CurrentSavePath)}.json";

    /// <summary>
    /// Null when the durable file is missing, which the test of a player's save uses to see that a
    /// deleted file was not written again.
    /// </summary>
    private static long? DurableRevision(Host host) => host.Mod.Helper.Data.ReadJsonFile<SaveData>(DurablePath)?.PersistenceRevision;

    /// <summary>The game's save done: no copy staged and no ordinary save held back by an earlier test's change.</summary>
    private static void AfterTheGamesSave(Host host)
    {
        // Saving then Saved, in the game's order: Saving stages the primary copy and Saved commits
        // the durable file, as the staging test below shows.
        host.Mod.Helper.Events.GameLoop.RaiseSaving();
        host.Mod.Helper.Events.GameLoop.RaiseSaved();
    }

    /// <summary>
    /// Null revision when nothing is stored under the key in the game's save.
    /// </summary>
    private static long? PrimaryRevision(Host host) => host.Mod.Helper.Data.ReadSaveData<SaveData>("save-data")?.PersistenceRevision;

    [Fact]
    public void SavedStateComesBackAfterResetAndLoad()
    {
        GameThread.Run(host =>
        {
            AfterTheGamesSave(host);
            Save.Current.SharedProgression.TotalRevenue = 1234;
            // Reset must bring the revenue back to 0 and Load must restore 1234, so this save is
            // what Load reads.
            Save.Save(userInitiated: false);
            Save.Reset();
            Assert.Equal(0, Save.Current.SharedProgression.TotalRevenue);
            Save.Load();
            Assert.Equal(1234, Save.Current.SharedProgression.TotalRevenue);

            // Shelves are loaded from the copy kept with the game's save.
            Save.Current.Shelves.Add(new ShelfState { InstanceId = "save-test", Slots = { new ShelfSlotState { ItemId = "(O)24", Quantity = 3, Batches = { new ShelfStockBatchState { BatchId = "b1", ItemId = "(O)24", Quantity = 3 } } } } });
            // No Save call here: the Saving event inside AfterTheGamesSave writes the new shelf
            // into the primary copy, and Load brings it back from there with its batch quantity of
            // 3.
            AfterTheGamesSave(host);
            Save.Reset();
            Save.Load();
            Assert.Equal(3, Save.Current.Shelves.Single(shelf => shelf.InstanceId == "save-test").Slots[0].Batches[0].Quantity);
            // The shelf is dropped from memory afterwards so later tests do not find it.
            Save.Current.Shelves.RemoveAll(shelf => shelf.InstanceId == "save-test");
        });
    }

    [Fact]
    public void TheGamesSaveStagesTheModCopyThenCommitsItOrPutsThePreviousBack()
    {
        GameThread.Run(host =>
        {
            AfterTheGamesSave(host);
            var events = host.Mod.Helper.Events.GameLoop;
            Save.Save(userInitiated: false);
            long? written = DurableRevision(host);

            // A change that must wait for the game's save holds ordinary saves back.
            Save.RequireVanillaSaveBeforeOrdinaryPersist("test");
            Save.Current.SharedProgression.TotalRevenue += 10;
            Save.Save(userInitiated: false);
            Assert.Equal(written, DurableRevision(host));

            // Saving writes the current revision into the primary copy at once, but the durable
            // file waits for Saved.
            events.RaiseSaving();
            long staged = Save.Current.PersistenceRevision;
            Assert.Equal(staged, PrimaryRevision(host));
            Assert.Equal(written, DurableRevision(host));
            events.RaiseSaved();
            Assert.Equal(staged, DurableRevision(host));

            // A game save that never follows: the next tick cancels the staging.
            Save.Current.SharedProgression.TotalRevenue += 10;
            // Staging with no Saved after it: the primary copy moves past the staged revision, and
            // one tick puts the staged revision back.
            events.RaiseSaving();
            Assert.True(PrimaryRevision(host) > staged);
            host.Execute("tick 1");
            Assert.Equal(staged, PrimaryRevision(host));
        });
    }

    [Fact]
    public void APlayersSaveIsWrittenOnceAtTheEndOfTheTick()
    {
        GameThread.Run(host =>
        {
            AfterTheGamesSave(host);
            Save.Save(userInitiated: false);
            long? written = DurableRevision(host);

            Save.Current.SharedProgression.TotalRevenue += 5;
            // Two player saves in one tick: neither reaches the file until the tick ends, and then
            // the file holds the current revision.
            Save.Save();
            Save.Save();
            Assert.Equal(written, DurableRevision(host));
            host.Execute("tick 1");
            Assert.Equal(Save.Current.PersistenceRevision, DurableRevision(host));

            // With the file deleted and nothing new to save, two ticks do not write it again.
            File.Delete(Path.Combine(host.Mod.Helper.DirectoryPath, DurablePath));
            host.Execute("tick 2");
            Assert.Null(DurableRevision(host));
            Save.Save(userInitiated: false);
        });
    }

    /// <summary>A store saved at the day's end comes back when the player goes to the title and loads the save: its shelves, their stock and the ledger.</summary>
    [Fact]
    public void AStoreSavedByTheDayComesBackAfterTitleAndLoad()
    {
        GameThread.Run(host =>
        {
            // The shelf is stocked with 4 parsnips and the ledger gets an entry tagged
            // "title-and-load"; the day's end then saves both.
            ShelfState shelf = TestStore.Place(host, "WoodenShelf");
            try
            {
                TestStore.License("vegetable_sales", held: true);
                Assert.True(ServiceHub.Active!.Store.TryStockShelfFromHeldItem(shelf, ServiceHub.Active.Data.Items["parsnip"], StardewValley.ItemRegistry.Create("(O)24", 4)!));
                ServiceHub.Active.Economy.AddLedger("ledger.type.sale", 42, "ledger.detail.checkout", "title-and-load");
                host.Execute("day");
                // The stock is read after the day, since the day may change it; that value is what
                // must come back.
                int stock = Save.Current.Shelves.Single(s => s.InstanceId == shelf.InstanceId).Slots.Sum(slot => slot.Quantity);

                host.Execute("title");
                // Going to the title drops the shelf from the loaded state, so finding it after
                // load proves it was read back from the save.
                Assert.DoesNotContain(Save.Current.Shelves, s => s.InstanceId == shelf.InstanceId);
                host.Execute("load");
                Assert.True(Context.IsWorldReady);
                Assert.Equal(stock, Save.Current.Shelves.Single(s => s.InstanceId == shelf.InstanceId).Slots.Sum(slot => slot.Quantity));
                Assert.True(stock > 0);
                Assert.Contains(ServiceHub.Active.ProgressScopes.GetForViewer().Ledger, entry => entry.DetailValue == "title-and-load");
            }
            finally
            {
                // If an assertion failed between title and load, the world is loaded again before
                // the cleanup touches the shed and the shelves.
                if (!Context.IsWorldReady)
                    host.Execute("load");
                TestStore.Shed.objects.Remove(new Microsoft.Xna.Framework.Vector2(shelf.TileX, shelf.TileY));
                Save.Current.Shelves.RemoveAll(s => s.InstanceId == shelf.InstanceId);
            }
        });
    }
}
