/*
 * Checks three things through the World helpers: that the plug-in loads, that items are classified
 * into taxonomy paths, and that tooltips show those paths. World's static constructor loads the
 * game data and the plug-in, marks vanilla ready and runs one frame the first time World is used.
 * Each test calls NewArea first to get a fresh area and an empty bag.
 */
using System.Linq;
using CheckMyStuff.Classification;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadReadsTheCatalogAndRegistersTheBarrelWhenVanillaIsReady()
    {
        World.NewArea();
        // StartsWith is used so the message only has to begin with the version and the current
        // ItemDatabase.Count.
        Assert.Contains(World.Log, l => l.StartsWith("Info: CheckMyStuff 1.1.2 loaded: " + ItemDatabase.Count + " classified items"));
        Assert.Contains("Info: CheckMyStuff barrel registered after vanilla prefabs became available.", World.Log);
        // World stores each log entry as "level: line", so any error-level entry fails the test.
        Assert.DoesNotContain(World.Log, l => l.StartsWith("Error"));
    }

    [Fact]
    public void CatalogItemsGetTheirPathAndRuntimeItemsAreClassifiedAfterAFrame()
    {
        World.NewArea();
        Assert.True(ItemClassifier.TryClassifyTaxonomy(GameData.Stack("Iron", 1), out CheckMyStuffCategory category, out ItemTaxonomyPath path, out _));
        Assert.Equal(CheckMyStuffCategory.BuildAndCraft, category);
        Assert.Equal("Materials -> Crafting -> Blacksmith -> Ingots", ItemTaxonomy.GetTooltipPath(path));
        // Single also fails if the database holds no Coins record or more than one.
        Assert.Equal(ClassificationStatus.ManualOverride, ItemDatabase.All.Single(r => r.Prefab == "Coins").ClassificationStatus);

        // Raspberry is not in the catalog: a food consumable found in ObjectDB.
        Assert.Contains("@Raspberry", ItemTaxonomy.GetChildren(CheckMyStuffCategory.Consumables, new ItemTaxonomyPath("Consumables", "Food", "Misc", null)));
        Assert.Equal("Raspberry", ItemTaxonomy.GetOptionDisplayName("@Raspberry"));
        // Excluded prefabs stay out, although ObjectDB holds them.
        Assert.False(ItemClassifier.TryClassifyTaxonomy(GameData.Stack("HelmetOdin", 1), out _, out _, out _));
        Assert.DoesNotContain("Helm", ItemTaxonomy.GetChildren(CheckMyStuffCategory.Equipment, new ItemTaxonomyPath("Equipment", null, null, null)));
    }

    [Fact]
    public void TooltipShowsTheCategoryPathAboveTheWeight()
    {
        World.NewArea();
        string tooltip = ItemDrop.ItemData.GetTooltip(GameData.Stack("Wood", 5), 1, false, 0f);
        // The path line must sit directly before the $item_weight token, wrapped in an 80% size
        // tag.
        Assert.Contains("\n<size=80%>Materials -> Building -> Wood</size>\n$item_weight", tooltip);
        // Calling with -1 and true must leave out any sized line.
        Assert.DoesNotContain("<size=80%>", ItemDrop.ItemData.GetTooltip(GameData.Stack("Wood", 5), 1, false, 0f, -1, true));
    }
}
