/*
 * xUnit tests for chest labels. They cover the label shown in hover text and how clicks on the
 * label panel and the search field write a label into a chest. They also check how
 * ChestLabelState.Accepts weighs category, type scope, the enabled flag and ticked taxonomy paths.
 * Finally they test writes to a chest made by a plain Instantiate or owned by another peer. Each
 * test starts with World.NewArea and reads labels back with ChestLabelManager.TryRead.
 */
using System.Linq;
using CheckMyStuff.Classification;
using Runeskald.Pure;
using Runeskald.Shared;
using TMPro;
using UnityEngine;
using Xunit;

public class ChestLabelTests
{
    [Fact]
    public void HoverTextShowsTheLabelOfALabeledChestOnly()
    {
        Vector3 at = World.NewArea();
        Container labeled = World.Chest(at, CheckMyStuffCategory.Trophies);
        Container plain = GameData.Place("piece_chest_wood", at).GetComponent<Container>();
        // A labeled chest's hover text ends with its category name on its own line. A chest placed
        // with no label shows none, and disabling the label hides it again.
        Assert.EndsWith("\nTrophies", labeled.GetHoverText());
        Assert.DoesNotContain("Trophies", plain.GetHoverText());
        ChestLabelManager.SetEnabled(labeled, false);
        Assert.DoesNotContain("Trophies", labeled.GetHoverText());
    }

    [Fact]
    public void LabelPanelClicksWriteTheLabelIntoTheChest()
    {
        Vector3 at = World.NewArea();
        GameData.Place("piece_checkmystuff_barrel", at);
        Container chest = GameData.Place("piece_chest_wood", at + new Vector3(2f, 0f, 0f)).GetComponent<Container>();
        InventoryGui.instance.Show(chest);
        EngineLoop.RunFrame();

        World.Click("CheckMyStuffCategoryButton");
        World.Click("CheckMyStuffCategory_BuildAndCraft");
        Assert.True(ChestLabelManager.TryRead(chest, out ChestLabelState state));
        Assert.Equal(CheckMyStuffCategory.BuildAndCraft, state.Category);
        // BuildAndCraft is shown on the button under the display name Materials.
        Assert.Equal("Materials", World.Shown<TMP_Text>("CheckMyStuffCategoryButton_Text").text);

        World.Click("CheckMyStuffEnabledButton");
        World.Click("CheckMyStuffSubcategoryButton");
        World.Click("CheckMyStuffTaxonomy_0_0"); // Building
        World.Click("CheckMyStuffTick_0_1");     // tick Wood
        ChestLabelManager.TryRead(chest, out state);
        Assert.True(state.Enabled);
        Assert.Equal("Wood", state.Selection.Subcategory);
        // Depth 3 counts the levels Materials, Building and Wood.
        Assert.Equal(3, state.Selection.Depth);
        Assert.Equal("X", World.Shown<TMP_Text>("CheckMyStuffTick_0_1_Text").text);

        // Clearing all ticks empties Selections but keeps the label itself. Only Clear removes the
        // whole label, after which TryRead fails.
        World.Click("CheckMyStuffTaxonomyClearAll");
        ChestLabelManager.TryRead(chest, out state);
        Assert.Empty(state.Selections);
        Assert.Equal(LabelWriteResult.Written, ChestLabelManager.Clear(chest));
        Assert.False(ChestLabelManager.TryRead(chest, out _));

        InventoryGui.instance.Hide();
        EngineLoop.RunFrame();
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<RectTransform>(), r => r.gameObject.name == "CheckMyStuffChestLabelPanel" && r.gameObject.activeInHierarchy);
    }

    [Fact]
    public void SearchFindsAnItemTypeAndHoldsBackTheGameKeys()
    {
        Vector3 at = World.NewArea();
        GameData.Place("piece_checkmystuff_barrel", at);
        Container chest = GameData.Place("piece_chest_wood", at).GetComponent<Container>();
        InventoryGui.instance.Show(chest);
        EngineLoop.RunFrame();

        TMP_InputField search = World.Shown<TMP_InputField>("CheckMyStuffSearchField");
        // The field is focused before typing, so the Inventory key press below arrives while it
        // has focus.
        search.ActivateInputField();
        search.text = "boar";
        Assert.Equal("Boar meat", World.Shown<TMP_Text>("CheckMyStuffSearchResult_0_Text").text.Split('\n')[0]);

        // A frame with the Inventory key down while the search field is focused must leave the
        // inventory screen open.
        ZInput.SetButton("Inventory", true);
        EngineLoop.RunFrame();
        ZInput.SetButton("Inventory", false);
        Assert.True(InventoryGui.IsVisible());

        // Going to the result labels the unassigned chest with the result's category.
        World.Click("CheckMyStuffSearchResult_0");
        Assert.True(ChestLabelManager.TryRead(chest, out ChestLabelState state));
        Assert.Equal(CheckMyStuffCategory.Ingredients, state.Category);
        Assert.Equal("", search.text);
    }

    [Fact]
    public void LabelRulesSelectionsReplaceTheCategoryAndDisabledAcceptsNothing()
    {
        World.NewArea();
        // The tick on Materials/Building/Wood with no item part accepts the Wood item path. It
        // rejects Stone, which shares the first two levels but differs at the third.
        var wood = new ItemTaxonomyPath("Materials", "Building", "Wood", "@Wood");
        var stone = new ItemTaxonomyPath("Materials", "Building", "Stone", "@Stone");
        var ticked = new ChestLabelState(CheckMyStuffCategory.BuildAndCraft, "AllTypes", true, new ItemTaxonomyPath("Materials", "Building", "Wood", null));
        Assert.True(ticked.Accepts(CheckMyStuffCategory.BuildAndCraft, wood, "BuildingMaterials"));
        Assert.False(ticked.Accepts(CheckMyStuffCategory.BuildAndCraft, stone, "BuildingMaterials"));

        var weapons = new ChestLabelState(CheckMyStuffCategory.Equipment, "Weapons", true, (ItemTaxonomyPath)null);
        // With no tick, the type scope decides: "Weapons" accepts an item whose type argument is
        // Weapons, whatever its path, and rejects Armor.
        Assert.True(weapons.Accepts(CheckMyStuffCategory.Equipment, wood, "Weapons"));
        Assert.False(weapons.Accepts(CheckMyStuffCategory.Equipment, wood, "Armor"));
        // The enabled argument is false here, so even a matching type is refused.
        Assert.False(new ChestLabelState(CheckMyStuffCategory.Equipment, "AllTypes", false, (ItemTaxonomyPath)null).Accepts(CheckMyStuffCategory.Equipment, wood, "Weapons"));

        // A legacy scope stored on an older chest still matches the item it was replaced by.
        var legacy = new ChestLabelState(CheckMyStuffCategory.BuildAndCraft, "AllTypes", true, new ItemTaxonomyPath("Materials", "Ores", null, null));
        // The stored two-level path Materials/Ores is matched against a five-level item path under
        // Crafting/Blacksmith.
        Assert.True(legacy.Accepts(CheckMyStuffCategory.BuildAndCraft, new ItemTaxonomyPath("Materials", "Crafting", "Blacksmith", "Scrap / Ore", "@CopperOre"), "AllTypes"));
    }

    [Fact]
    public void ChestsNotPlacedByAPlayerAreRefusedAndAnotherPeersChestIsAskedFor()
    {
        Vector3 at = World.NewArea();
        // A chest made by instantiating the prefab directly, not through GameData.Place, gets
        // Failed when a label is written to it.
        Container wild = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood")).GetComponent<Container>();
        Assert.Equal(LabelWriteResult.Failed, ChestLabelManager.SetCategory(wild, CheckMyStuffCategory.Misc));

        Container chest = World.Chest(at, CheckMyStuffCategory.Misc);
        // Owner 99 puts the chest under another peer. The write is only Asked, and the Trophies
        // category lands once the pending request is granted.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
        Assert.Equal(LabelWriteResult.Asked, ChestLabelManager.SetCategory(chest, CheckMyStuffCategory.Trophies));
        SharedObjects.AnswerPending(_ => OwnershipResult.Granted);
        Assert.True(ChestLabelManager.TryRead(chest, out ChestLabelState state));
        Assert.Equal(CheckMyStuffCategory.Trophies, state.Category);

        // Ticks of two levels can't be mixed.
        Assert.Equal(LabelWriteResult.Written, ChestLabelManager.ToggleSelection(chest, CheckMyStuffCategory.Trophies, new ItemTaxonomyPath("Trophies", "Meadows", null, null), true));
        // The tick written just above is two levels deep (Trophies, Meadows). This one adds
        // @TrophyDeer as a third level, so it fails.
        Assert.Equal(LabelWriteResult.Failed, ChestLabelManager.ToggleSelection(chest, CheckMyStuffCategory.Trophies, new ItemTaxonomyPath("Trophies", "Meadows", "@TrophyDeer", null), true));
    }
}
