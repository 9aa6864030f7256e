/*
 * Each test builds a Host, loads the example world from world.txt, then drives it with text
 * commands (open, click, hover, press, wait, set) and checks the text that Run returns and the
 * item counts left in the player's or chest's inventory. Tests must run one at a time because
 * state is shared across them: Undo keeps a single static last action, TrashCan keeps its tab in
 * static fields, and Host.Config and the admin flag are read by every Host.
 */
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Each job through the plug-in as the example loads and drives it: the stand-in game's screens,
/// clicks and keys, on the example's world (example/world.txt).
public class JobTests
{
    /// <summary>
    /// The world's lines run first and the test's own lines after them, so a test can add to or
    /// change the same starting world.
    /// </summary>
    static Host World(params string[] lines)
    {
        var h = new Host();
        h.Run(File.ReadAllLines("world.txt"));
        h.Run(lines);
        return h;
    }

    /// <summary>
    /// Adds up stack sizes across every matching item, so a material split over several stacks
    /// counts as one total; 0 when there is none.
    /// </summary>
    static int Count(Inventory inv, string prefab) => inv.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// The true argument includes inactive objects, so a hidden button is still found; null when
    /// nothing has the name.
    /// </summary>
    static UnityEngine.Transform Find(Host h, string name) =>
        h.Gui.GetComponentsInChildren<UnityEngine.Transform>(true).FirstOrDefault(t => t.name == name);

    [Fact]
    public void Loading_binds_settings_and_patches_the_screen_and_destroying_unpatches()
    {
        var h = World("open chest");
        Assert.Equal("0.5", Host.Config["1 - Rules", "Return rate"].GetSerializedValue());
        Assert.NotNull(Find(h, "OdinsReclaim_Tab"));
        Assert.True(Find(h, "OdinsReclaim_ReclaimAll").gameObject.activeInHierarchy);
        // Ui.Icon starts from a 2x2 texture, so a width of 64 shows the embedded image really
        // loaded.
        Assert.Equal(64, Find(h, "OdinsReclaim_ReclaimAll").Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite.texture.width);

        // A fresh InventoryGui created after unloading gets no mod objects, which shows the Awake
        // patches are gone.
        Host.Unload();
        var bare = new UnityEngine.GameObject("Bare", typeof(UnityEngine.RectTransform)).AddComponent<InventoryGui>();
        Assert.DoesNotContain(bare.GetComponentsInChildren<UnityEngine.Transform>(true), t => t.name.StartsWith("OdinsReclaim"));
        // Console output is captured only while the new Host loads; the finally block restores it
        // even if loading throws.
        var old = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { new Host(); }
        finally { System.Console.SetOut(old); }
        Assert.Contains("[Info   :OdinsReclaim] OdinsReclaim 1.0.0 loaded", log.ToString());
    }

    [Fact]
    public void Reclaim_tab_lists_what_this_station_allows_reclaims_and_undoes()
    {
        var h = World("at forge level=2", "open", "click OdinsReclaim_Tab");
        string list = h.Run("screen");
        foreach (string entry in new[] { "Bronze axe", "Bronze sword", "Bronze x5", "Bronze nails x40" })
            Assert.Contains("RecipeElement/name: " + entry + "\n", list);
        Assert.DoesNotContain("Leather tunic", list); // made at the workbench
        Assert.DoesNotContain("Carrot soup", list);   // the cauldron is excluded

        string said = h.Run("click \"Bronze axe\"", "click CraftButton");
        // The undo hint at the end appears because the reclaim was recorded for undo.
        Assert.Contains("[strip] Reclaimed Bronze axe: 2 Wood, 6 Bronze, 1 Leather scraps (Ctrl + Z to undo)", said);
        Inventory inv = h.Player.GetInventory();
        Assert.Equal(0, Count(inv, "AxeBronze"));
        // The starting counts are 20, 5 and 0 (as restored below), so the gains of 2, 6 and 1
        // match the message.
        Assert.Equal(new[] { 22, 11, 1 }, new[] { Count(inv, "Wood"), Count(inv, "Bronze"), Count(inv, "LeatherScraps") });

        Assert.Contains("[strip] Undone: reclaimed Bronze axe", h.Run("press LeftControl+Z"));
        // The axe is back in its old slot 0,1 and still at quality 2.
        Assert.Equal(2, inv.GetItemAt(0, 1).m_quality);
        Assert.Equal(new[] { 20, 5, 0 }, new[] { Count(inv, "Wood"), Count(inv, "Bronze"), Count(inv, "LeatherScraps") });

        h.Run("click TabCraft");
        Assert.Contains("RecipeElement/name: Club", h.Run("screen"));
    }

    [Fact]
    public void Undo_says_why_not_after_the_window_or_with_the_materials_gone()
    {
        // Waiting 21 seconds passes the 20-second window; Undo.Run clears the last action when it
        // is too late, so the second press has nothing left to undo.
        var h = World("at forge level=2", "open", "click OdinsReclaim_Tab", "click \"Bronze axe\"", "click CraftButton", "wait 21");
        Assert.Contains("Too late to undo (after 20 seconds)", h.Run("press LeftControl+Z"));
        Assert.Contains("Nothing to undo", h.Run("press LeftControl+Z"));

        h.Run("click \"Bronze x5\"", "click CraftButton");
        Inventory inv = h.Player.GetInventory();
        // Taking away a Copper stack leaves less than the reclaim gave back, so Undo.Run refuses
        // before taking anything, and the bars stay gone.
        inv.RemoveItem(inv.GetAllItems().First(i => i.m_dropPrefab.name == "Copper"));
        Assert.Contains("Can't undo: the materials are no longer all there", h.Run("press LeftControl+Z"));
        Assert.Equal(0, Count(inv, "Bronze"));
    }

    [Fact]
    public void Reclaim_all_asks_then_reclaims_on_yes_leaves_all_on_no_and_keeps_chest_rules()
    {
        var h = World("near forge", "open chest");
        Inventory chest = h.Chest.GetInventory();
        string asked = h.Run("click OdinsReclaim_ReclaimAll");
        Assert.Contains("Popup/Text: Break 2 item(s) in this chest back into materials? You get back about 50%", h.Run("screen"));
        h.Run("click No");
        // No closes the popup and changes nothing: all 4 items are still in the chest.
        Assert.Equal(4, chest.GetAllItems().Count);

        // The chest rule makes Yields.Make refuse the axe for this chest, so only 1 of the 2 items
        // is reclaimed.
        h.Run("set \"3 - Chest button\" \"Chest rules\" \"piece_chest_wood: Axes\"", "click OdinsReclaim_ReclaimAll");
        Assert.Contains("[strip] Reclaimed 1 item(s) (1 item(s): ", h.Run("click Yes"));
        Assert.Equal(1, Count(chest, "AxeBronze"));      // the chest's rule
        Assert.Equal(0, Count(chest, "Club"));
        Assert.Equal(3, Count(chest, "Wood"));
        Assert.Equal(10, Count(chest, "Bronze"));        // stacks are left alone
        Assert.Equal(1, Count(chest, "ArmorLeatherChest")); // no workbench nearby
    }

    [Fact]
    public void Reclaim_all_without_a_dialog_needs_a_second_click_and_its_button_keeps_its_place()
    {
        var h = World("near forge", "open chest");
        // With the popup object gone, the chest button falls back to asking for a second click.
        UnityEngine.Object.Destroy(h.Gui.transform.parent.Find("UnifiedPopup").gameObject);
        Assert.Contains("Click again to reclaim 2 item(s) from this chest", h.Run("click OdinsReclaim_ReclaimAll"));
        Assert.Contains("Reclaimed 2 item(s)", h.Run("click OdinsReclaim_ReclaimAll"));

        var before = ((UnityEngine.RectTransform)Find(h, "OdinsReclaim_ReclaimAll")).anchoredPosition;
        // The drag adds its delta to the button's anchored position; after the screen is rebuilt,
        // the button comes back at the moved place.
        h.Run("drag OdinsReclaim_ReclaimAll 30,-40", "newscreen");
        var after = ((UnityEngine.RectTransform)Find(h, "OdinsReclaim_ReclaimAll")).anchoredPosition;
        Assert.Equal(before + new UnityEngine.Vector2(30f, -40f), after);
    }

    [Fact]
    public void A_chest_closed_before_yes_reclaims_nothing_and_says_so_in_the_centre()
    {
        // The chest is closed while the question is still open, so Yes finds no chest and reclaims
        // nothing.
        var h = World("near forge", "open chest", "click OdinsReclaim_ReclaimAll", "close");
        Assert.Contains("[centre] The chest was closed, nothing was reclaimed", h.Run("click Yes"));
        Assert.Equal(4, h.Chest.GetInventory().GetAllItems().Count);
    }

    [Fact]
    public void Delete_key_refunds_for_admins_only_and_needs_room_for_the_materials()
    {
        var h = World("open", "admin no", "hover 0,1");
        // A player who isn't an admin is refused, and the axe stays.
        Assert.Contains("Only admins can use the delete key on this server", h.Run("press Delete"));
        Inventory inv = h.Player.GetInventory();
        Assert.Equal(1, Count(inv, "AxeBronze"));

        while (inv.GetEmptySlots() > 0) h.Run("give Stone stack=50");
        // Deleting the whole stack frees one slot (Moves.Fits is given 1), but the tunic's
        // materials need two, so nothing happens.
        Assert.Contains("Not enough room in your inventory for the materials", h.Run("admin yes", "wait 1", "hover 2,1", "press Delete"));
        Assert.Equal(1, Count(inv, "ArmorLeatherChest")); // leather and hide need two slots, it frees one

        // At the Delete key's rate the axe gives 5 Wood and 12 Bronze, so Wood goes from 20 to 25
        // and Bronze from 5 to 17.
        Assert.Contains("Deleted Bronze axe, got back 5 Wood, 12 Bronze, 2 Leather scraps", h.Run("wait 1", "hover 0,1", "press Delete"));
        Assert.Equal(new[] { 0, 25, 17 }, new[] { Count(inv, "AxeBronze"), Count(inv, "Wood"), Count(inv, "Bronze") });
    }

    [Fact]
    public void Marking_paints_and_unpaints_deletes_the_marked_and_letting_go_cancels()
    {
        // Holding X and dragging with the right button down marks every slot it passes over.
        var h = World("open", "hold X", "hover 0,1", "down right", "hover 1,1", "up right");
        Assert.Contains("0,1 Bronze axe q2 [marked]", h.Run("look"));
        Assert.Contains("1,1 Bronze sword q3 [marked]", h.Run("look"));
        // Painting over marked slots again unmarks them; a single right-click on 2,1 marks the
        // tunic instead of equipping it.
        h.Run("down right", "hover 0,1", "up right", "rclick 2,1");
        string look = h.Run("look");
        Assert.DoesNotContain("q2 [marked]", look);
        Assert.DoesNotContain("q3 [marked]", look);
        Assert.Contains("2,1 Leather tunic [marked]", look);
        Inventory inv = h.Player.GetInventory();
        Assert.False(inv.GetItemAt(2, 1).m_equipped); // the game's right-click (equip) was set aside

        // Only marked items are deleted: the tunic goes and the unmarked axe stays.
        Assert.Contains("[strip] Deleted 1 marked item(s)", h.Run("press Mouse2"));
        Assert.Equal(0, Count(inv, "ArmorLeatherChest"));
        Assert.Equal(1, Count(inv, "AxeBronze"));

        // Letting go of X drops the marks, so the press deletes nothing and Bronze stays at 5.
        h.Run("rclick 3,1", "release X", "hold X", "press Mouse2");
        Assert.Equal(5, Count(inv, "Bronze"));
    }

    [Fact]
    public void Trash_can_deletes_the_picked_item_after_yes_with_materials_back_only_for_admins()
    {
        var h = World("open", "click 0,1", "click OdinsReclaim_Trash", "click No");
        Inventory inv = h.Player.GetInventory();
        Assert.Equal(1, Count(inv, "AxeBronze"));
        // The player is an admin here, so the refund uses the Delete key's rate and matches the
        // key's numbers.
        Assert.Contains("Deleted Bronze axe, got back 5 Wood, 12 Bronze, 2 Leather scraps", h.Run("click OdinsReclaim_Trash", "click Yes"));
        Assert.Equal(0, Count(inv, "AxeBronze"));

        // Refund() is false for a player who isn't an admin, so nothing comes back and Bronze
        // stays at 17.
        string said = h.Run("admin no", "click 1,1", "click OdinsReclaim_Trash", "click Yes");
        Assert.Contains("[strip] Deleted Bronze sword (Ctrl + Z to undo)", said);
        Assert.Equal(new[] { 0, 17 }, new[] { Count(inv, "SwordBronze"), Count(inv, "Bronze") });
        // With nothing picked up, the trash can only asks for an item.
        Assert.Contains("Pick an item up first, then click the trash can", h.Run("click OdinsReclaim_Trash"));
    }

    [Fact]
    public void Tooltips_show_the_mark_and_the_reclaim_line()
    {
        var h = World("open", "hold X", "rclick 0,1");
        // The first line of the tooltip is skipped; the mark shows before the item's description.
        Assert.StartsWith("<color=#ff4a3d>Marked to delete</color>\nA bronze axe.", h.Run("tooltip 0,1").Split('\n', 2)[1]);
        Assert.DoesNotContain("Reclaim:", h.Run("tooltip 0,1"));
        h.Run("release X", "set \"7 - Messages\" \"Show reclaim materials in item tooltips\" true");
        // In preview, the station is only named, with the level the axe's quality 2 needs, and
        // nothing is refused.
        Assert.Contains("<color=orange>Reclaim:</color> 2 Wood, 6 Bronze, 1 Leather scraps (Forge level 2)", h.Run("tooltip 0,1"));
        // The soup's recipe is made at the cauldron, which is on the excluded-station list.
        Assert.Contains("<color=orange>Reclaim:</color> no (items made at the Cauldron are left alone)", h.Run("tooltip 5,1"));
    }

    [Fact]
    public void Key_hints_follow_the_settings_and_hide_with_the_inventory()
    {
        var h = World("open");
        string hints = h.Run("screen");
        Assert.Contains("OdinsReclaim_KeyHints/Text: Hold <color=#ffd84a>X</color> + <color=#ffd84a>right-click</color>: mark items to delete", hints);
        Assert.Contains("<color=#ffd84a>Delete</color>: delete the item under the mouse, get its materials", hints);
        // Taking admin away hides the Delete hint, and an undo window of 0 hides the undo hint.
        hints = h.Run("admin no", "set \"6 - Undo\" \"Undo window (seconds)\" 0", "wait 1.5", "screen");
        Assert.DoesNotContain("delete the item under the mouse", hints);
        Assert.DoesNotContain(": undo", hints);
        // Closing the inventory removes the hints along with it.
        Assert.DoesNotContain("KeyHints", h.Run("close", "screen"));
    }

    [Fact]
    public void Message_strip_shows_above_the_open_inventory_and_fades()
    {
        var h = World("open");
        Assert.Contains("[strip] Pick an item up first, then click the trash can", h.Run("click OdinsReclaim_Trash"));
        Assert.Contains("OdinsReclaim_Banner/Text: Pick an item up first", h.Run("screen"));
        // After 5 seconds the message strip has faded away.
        Assert.DoesNotContain("OdinsReclaim_Banner", h.Run("wait 5", "screen"));
    }

    [Fact]
    public void Groups_come_from_the_smelters_and_cultivator_and_nest()
    {
        var h = World("recipe CopperOre Stone:1", "recipe Copper CopperOre:2", "recipe Wood Stone:1", "recipe CarrotSeeds Carrot:1", "recipe Carrot CarrotSeeds:1",
            "give CopperOre at=0,3", "give Copper at=1,3", "give CarrotSeeds at=2,3", "give Carrot stack=2 at=3,3", "know CopperOre Copper Wood CarrotSeeds Carrot",
            "set \"1 - Rules\" \"Custom groups\" \"Farm = Seeds, Crops; Raw = Farm, Ores, Metals, Woods\"", "set \"1 - Rules\" \"Never reclaim these items\" Raw",
            "set \"1 - Rules\" \"Always allow these items\" Carrot", "set \"7 - Messages\" \"Show reclaim materials in item tooltips\" true", "open");
        // Raw holds the group Farm, so ore, copper, seeds and the item at 0,2 are all caught
        // through the nested groups.
        foreach (string slot in new[] { "0,3", "1,3", "2,3", "0,2" })
            Assert.Contains("no (on the never-reclaim list)", h.Run("tooltip " + slot));
        // Always-allow beats the never list: a stack of 2 carrots from a one-seed recipe at half
        // rate gives floor(2 × 1 × 0.5) = 1 seed.
        Assert.Contains("Reclaim:</color> 1 Carrot seeds", h.Run("tooltip 3,3"));
        Assert.Contains("Reclaim:</color> 5 Copper, 2 Tin", h.Run("tooltip 3,1"));
    }

    [Fact]
    public void Epic_loot_enchant_costs_come_back_and_protection_refuses_the_delete_key()
    {
        // Rarity 1 is Rare; its enchant cost comes back at the same rate as the recipe.
        var h = World("enchant 0,1 1", "set \"7 - Messages\" \"Show reclaim materials in item tooltips\" true", "open");
        Assert.Contains("Reclaim:</color> 2 Wood, 6 Bronze, 1 Leather scraps, 1 Rare dust", h.Run("tooltip 0,1"));
        h.Run("set \"1 - Rules\" \"Protect Epic Loot items\" true", "hover 0,1");
        // With protection on, Yields.Make refuses enchanted items before it looks for a recipe,
        // for both the Delete key and the tooltip.
        Assert.Contains("Bronze axe is enchanted and protected", h.Run("press Delete"));
        Assert.Contains("no (enchanted items are protected)", h.Run("tooltip 0,1"));
    }
}
