/*
 * xUnit tests that drive the barrel through the stubbed engine. Each test starts a fresh area with
 * World.NewArea, places a barrel and labeled chests at offsets from that point and puts items in
 * the player's bag with World.Carry. It then either plays input and frames through
 * Interactable.Interact, World.Click and EngineLoop.RunFrame, or calls SortingEngine and
 * ContainerFinder directly. Results are read back from chest inventories, the player's shown
 * messages, the log and TMP text found by object name. Chests owned by other peers are settled by
 * answering pending ownership requests through SharedObjects.AnswerPending.
 */
using System.Collections.Generic;
using System.Linq;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using CheckMyStuff.Routing;
using Runeskald.Pure;
using Runeskald.Shared;
using TMPro;
using UnityEngine;
using Xunit;

public class BarrelTests
{
    /// <summary>
    /// Places the barrel prefab at the given point through GameData.Place and returns the
    /// controller on the placed copy.
    /// </summary>
    private static BarrelController Barrel(Vector3 at) =>
        GameData.Place(BarrelRegistrar.PrefabName, at).GetComponent<BarrelController>();

    /// <summary>
    /// Plays a long press. Use is held down for the first Interact (hold flag false). Four frames
    /// then advance Time.time by 0.4 at the default 0.1 step while the button stays down. A repeat
    /// Interact (hold flag true) follows, then the button is released and one more frame runs.
    /// </summary>
    private static void HoldUse(BarrelController barrel)
    {
        Interactable use = barrel;
        ZInput.SetButton("Use", true);
        Assert.True(use.Interact(World.Player, false, false));
        for (int frame = 0; frame < 4; frame++) EngineLoop.RunFrame();
        Assert.True(use.Interact(World.Player, true, false));
        ZInput.SetButton("Use", false);
        EngineLoop.RunFrame();
    }

    [Fact]
    public void BarrelPieceIsAHammerMiscPieceWithItsControllerAndCosts()
    {
        World.NewArea();
        GameObject prefab = ZNetScene.instance.GetPrefab(BarrelRegistrar.PrefabName);
        Assert.NotNull(prefab.GetComponent<BarrelController>());
        Assert.Null(prefab.GetComponent<Container>());
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        // Costs are compared in order, each as the resource prefab's name followed by its amount,
        // for example "Wood 60".
        Assert.Equal(new[] { "Silver 20", "Iron 20", "BlackMetal 20", "Wood 60", "DeerHide 20" },
            piece.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount));
        Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.Contains("Hold", Barrel(new Vector3(-5000f, 0f, 0f)).GetHoverText());
    }

    [Fact]
    public void HoldingUseStoresBagStacksInMatchingChestsOnly()
    {
        Vector3 at = World.NewArea();
        BarrelController barrel = Barrel(at);
        // Only the BuildAndCraft chest should take anything here. Wood and Stone end up in it, the
        // Trophies chest stays empty, and CookedMeat is the single item left in the bag.
        Container materials = World.Chest(at + new Vector3(10f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        Container trophies = World.Chest(at + new Vector3(20f, 0f, 0f), CheckMyStuffCategory.Trophies);
        // The last two arguments place the stack in the bag grid. Row 1 keeps these stacks off row
        // 0, the row the hotbar test below leaves in place.
        World.Carry("Wood", 30, 0, 1);
        World.Carry("Stone", 10, 1, 1);
        World.Carry("CookedMeat", 5, 2, 1);

        HoldUse(barrel);

        Assert.Equal(30, World.Count(materials, "Wood"));
        Assert.Equal(10, World.Count(materials, "Stone"));
        Assert.Empty(trophies.GetInventory().GetAllItems());
        Assert.Equal("CookedMeat", Utils.GetPrefabName(World.Player.GetInventory().GetAllItems().Single().m_dropPrefab.name));
        // 30 Wood plus 10 Stone gives the 40 items, all in the one materials chest.
        Assert.Equal("Stored 40 item(s) into 1 chest(s).", World.Player.m_shownMessages.Last());
        Assert.False(InventoryGui.IsVisible());
    }

    [Fact]
    public void TapOpensTheBarrelScreenWhoseCategoryButtonSortsThatCategory()
    {
        Vector3 at = World.NewArea();
        BarrelController barrel = Barrel(at);
        Container materials = World.Chest(at + new Vector3(10f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        Container trophies = World.Chest(at + new Vector3(20f, 0f, 0f), CheckMyStuffCategory.Trophies);
        World.Carry("Wood", 30, 0, 1);
        World.Carry("TrophyDeer", 2, 1, 1);

        Interactable use = barrel;
        // Press and release with no frame in between make a tap. The two frames run afterwards,
        // and by then this barrel must be the active one.
        ZInput.SetButton("Use", true);
        use.Interact(World.Player, false, false);
        ZInput.SetButton("Use", false);
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        Assert.Same(barrel, BarrelController.Active);

        // The Trophies button moves only that category. The 2 TrophyDeer go, while the 30 Wood
        // stays in the bag, so the materials chest is still empty.
        World.Click("CheckMyStuffStore_Trophies");
        Assert.Equal(2, World.Count(trophies, "TrophyDeer"));
        Assert.Empty(materials.GetInventory().GetAllItems());
        Assert.Equal("Trophies: moved 2 item(s) from 1 stack(s) into 1 chest(s).", World.Shown<TMP_Text>("CheckMyStuffBarrelStatus").text);

        // Store all asks first, and its prompt counts the 30 Wood still carried. Only the Yes
        // click moves them.
        World.Click("CheckMyStuffStoreAll");
        Assert.Equal("Are you sure you want to store 30 items?", World.Shown<TMP_Text>("CheckMyStuffConfirmText").text);
        World.Click("CheckMyStuffConfirmYes");
        Assert.Equal(30, World.Count(materials, "Wood"));

        World.Click("CheckMyStuffBarrelClose");
        Assert.Null(BarrelController.Active);
    }

    [Fact]
    public void HotbarEquippedAndQuestItemsStayAndDifferentStacksDoNotMerge()
    {
        Vector3 at = World.NewArea();
        BarrelController barrel = Barrel(at);
        Container chest = World.Chest(at + new Vector3(3f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        Container weapons = World.Chest(at + new Vector3(4f, 0f, 0f), CheckMyStuffCategory.Equipment);
        ItemDrop.ItemData crafted = GameData.Stack("Wood", 45);
        crafted.m_crafterName = "Another";
        chest.GetInventory().AddItem(crafted, 0, 0);
        ItemDrop.ItemData plain = GameData.Stack("Wood", 45);
        chest.GetInventory().AddItem(plain, 1, 0);
        World.Carry("Wood", 10, 0, 0);                           // hotbar
        World.Carry("SwordIron", 1, 1, 1).m_equipped = true;
        // Replacing the shared data gives this Stone a quest flag and a stack size of 50.
        World.Carry("Stone", 3, 2, 1).m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_stone", m_maxStackSize = 50, m_questItem = true };
        World.Carry("Wood", 12, 3, 1);

        // Of the bag, only the 12 Wood at (3,1) may move. Hotbar Wood, the equipped sword and the
        // quest Stone stay, which leaves 3 items. 5 of the 12 top the plain stack from 45 to 50,
        // and the other 7 start a new stack at (2,0). The crafted stack keeps 45 because the
        // different crafter name keeps it from merging.
        SortingResult result = SortingEngine.SortAll(World.Player, barrel.transform);

        Assert.Equal(12, result.ItemsMoved);
        Assert.Equal(45, crafted.m_stack);
        Assert.Equal(50, plain.m_stack);
        Assert.Equal(7, chest.GetInventory().GetItemAt(2, 0).m_stack);
        Assert.Equal(3, World.Player.GetInventory().GetAllItems().Count);
        // The weapons chest gets nothing because the only weapon in the bag is equipped.
        Assert.Empty(weapons.GetInventory().GetAllItems());
    }

    [Fact]
    public void AnotherPeersChestIsAskedForOnceAndFilledOnlyWhenGranted()
    {
        Vector3 at = World.NewArea();
        BarrelController barrel = Barrel(at);
        Container granted = World.Chest(at + new Vector3(3f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        Container refused = World.Chest(at + new Vector3(4f, 0f, 0f), CheckMyStuffCategory.Trophies);
        // Owners 7 and 8 put both chests under other peers, so the sort below moves nothing into
        // them and can only ask.
        granted.GetComponent<ZNetView>().GetZDO().SetOwner(7L);
        refused.GetComponent<ZNetView>().GetZDO().SetOwner(8L);
        World.Carry("Wood", 20, 0, 1);
        World.Carry("TrophyDeer", 1, 1, 1);

        SortingResult result = SortingEngine.SortAll(World.Player, barrel.transform);
        Assert.Equal(0, result.ItemsMoved);
        Assert.Equal(2, result.AskedChests);
        Assert.Contains("Asking 2 chest(s)", result.MultiplayerNote());

        // The answer grants only owner 7's request, so that chest then takes the 20 Wood. Owner 8
        // is denied, so the TrophyDeer stays and the log counts 1 denial.
        SharedObjects.AnswerPending(view => view.GetZDO().GetOwner() == 7L ? OwnershipResult.Granted : OwnershipResult.Denied);
        Assert.Equal(20, World.Count(granted, "Wood"));
        Assert.Empty(refused.GetInventory().GetAllItems());
        Assert.Contains(World.Log, l => l.Contains("1 chest(s) near another player were not handed over (Denied 1)"));
        Assert.Equal("Stored 20 more item(s) into 1 chest(s) near another player.", World.Player.m_shownMessages.Last());
    }

    [Fact]
    public void FinderRanksDeeperLabelsFirstAndSkipsOpenChests()
    {
        Vector3 at = World.NewArea();
        Container whole = World.Chest(at + new Vector3(1f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        Container wood = World.Chest(at + new Vector3(30f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        ChestLabelManager.SelectOnly(wood, CheckMyStuffCategory.BuildAndCraft, new ItemTaxonomyPath("Materials", "Building", "Wood", null));
        Container open = World.Chest(at + new Vector3(2f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        World.Chest(at + new Vector3(60f, 0f, 0f), CheckMyStuffCategory.BuildAndCraft);
        InventoryGui.instance.Show(open);
        var path = new ItemTaxonomyPath("Materials", "Building", "Wood", "@Wood");

        // The Wood-labeled chest at 30 comes before the plain BuildAndCraft chest at 1, though it
        // is farther, because its label goes deeper. The chest shown open at 2 is left out, and so
        // is the chest at 60.
        List<Container> found = ContainerFinder.FindMatchingForItem(at, CheckMyStuffCategory.BuildAndCraft, path, "AllTypes");
        Assert.Equal(new[] { wood, whole }, found);
        var openMatches = new HashSet<Container>();
        // Open chests that match are gathered separately into the given set, and only the shown
        // chest is in it.
        ContainerFinder.CollectOpenMatches(at, CheckMyStuffCategory.BuildAndCraft, path, "AllTypes", openMatches);
        Assert.Equal(new[] { open }, openMatches);
        InventoryGui.instance.Hide();
    }
}
