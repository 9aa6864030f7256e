/*
 * These tests build a scripted Host world and then check reclaim results as text. Each world loads
 * world.txt, turns on reclaim materials in tooltips, runs "open" and then the test's own lines.
 * Assertions read either the text after the reclaim marker in an item's tooltip or the output of
 * key presses and clicks. Set commands run partway through a test stay in force for its later
 * assertions.
 */
using System.IO;
using Xunit;

/// The rules that every way of reclaiming rests on (Yields), read from the tooltip line and the
/// Reclaim tab of the example's world.
public class RuleTests
{
    /// <summary>
    /// The order matters because the world file loads first and the caller's lines run last, so a
    /// test's settings are applied on top of the world.
    /// </summary>
    static Host World(params string[] lines)
    {
        var h = new Host();
        h.Run(File.ReadAllLines("world.txt"));
        h.Run("set \"7 - Messages\" \"Show reclaim materials in item tooltips\" true", "open");
        h.Run(lines);
        return h;
    }

    /// <summary>
    /// For example, Set("Return rate", "1") gives: set "1 - Rules" "Return rate" "1".
    /// </summary>
    static string Set(string key, string value) => "set \"1 - Rules\" \"" + key + "\" \"" + value + "\"";

    /// <summary>
    /// Returns the trimmed text after the marker, or null when the tooltip has no reclaim line; 17
    /// is the length of "Reclaim:&lt;/color&gt; ", so the substring starts right after it.
    /// </summary>
    static string Line(Host h, string slot)
    {
        string tip = h.Run("tooltip " + slot);
        int at = tip.IndexOf("Reclaim:</color> ");
        return at < 0 ? null : tip.Substring(at + 17).Trim();
    }

    [Fact]
    public void Rates_round_down_over_every_upgrade_level_and_stacks_are_scaled_and_capped()
    {
        var h = World();
        Assert.Equal("2 Wood, 6 Bronze, 1 Leather scraps (Forge level 2)", Line(h, "0,1"));  // level 2: 5, 12, 2 at half
        Assert.Equal("2 Wood, 10 Bronze, 1 Leather scraps (Forge level 4)", Line(h, "1,1")); // level 3: 5, 20, 2
        h.Run(Set("Return rate", "1"));
        Assert.Equal("5 Copper, 2 Tin (Forge)", Line(h, "3,1"));  // 5 bronze: capped at half
        Assert.Equal("2 Bronze (Forge)", Line(h, "4,1"));          // 40 nails of a recipe making 10
        h.Run(Set("Most a stacking item gives back", "1"));
        Assert.Equal("10 Copper, 5 Tin (Forge)", Line(h, "3,1"));
    }

    [Fact]
    public void Single_items_give_at_least_one_and_item_rates_beat_group_rates()
    {
        var h = World(Set("Return rate", "0.1"));
        Assert.Equal("1 Wood, 1 Bronze, 1 Leather scraps (Forge level 2)", Line(h, "0,1"));
        h.Run(Set("Single items give back at least 1 of each material", "false"));
        Assert.Equal("1 Bronze (Forge level 2)", Line(h, "0,1"));
        // The item rate AxeBronze=1 beats the group rate Axes=0.25, so the axe returns its full 5,
        // 12, 2, while the tunic at 2,1 rounds to nothing now that the minimum of one is off.
        h.Run(Set("Return rate per item", "Axes=0.25, AxeBronze=1"));
        Assert.Equal("5 Wood, 12 Bronze, 2 Leather scraps (Forge level 2)", Line(h, "0,1"));
        Assert.Equal("no (it would give nothing back)", Line(h, "2,1"));
    }

    [Fact]
    public void Lists_stations_quests_and_unknown_recipes_refuse_unless_allowed()
    {
        var h = World(Set("Never reclaim these items", "Axes, Swords"), Set("Always allow these items", "SwordBronze"));
        Assert.Equal("no (on the never-reclaim list)", Line(h, "0,1"));
        Assert.StartsWith("2 Wood, 10 Bronze", Line(h, "1,1"));
        Assert.Equal("no (items made at the Cauldron are left alone)", Line(h, "5,1"));
        // With no known recipes, the sword on the always-allow list is refused again, so that list
        // does not override the unknown-recipe rule.
        h.Player.m_knownRecipes.Clear();
        Assert.Equal("no (you don't know its recipe)", Line(h, "1,1"));
        h.Run(Set("Allow items whose recipe you do not know", "true"));
        Assert.StartsWith("2 Wood", Line(h, "1,1"));

        h.Run("wait 1", "hover 6,1");
        Assert.Contains("Crypt key can't be deleted", h.Run("press Delete"));
        h.Run("wait 1", "hover 2,1");
        Assert.Contains("Deleted Leather tunic (nothing back: you don't know its recipe)", h.Run("press Delete"));
    }

    [Fact]
    public void The_reclaim_tab_needs_the_station_level_unless_turned_off()
    {
        // A level-1 Forge is below the level 2 the Bronze axe needs, so the tab shows the refusal
        // and the craft button reclaims nothing.
        var h = World("at forge level=1", "click OdinsReclaim_Tab", "click \"Bronze axe\"");
        Assert.Contains("Can't reclaim: needs the Forge at level 2.", h.Run("screen"));
        Assert.DoesNotContain("Reclaimed", h.Run("click CraftButton"));
        // The axe is clicked again after the setting changes, and the same craft button then
        // reclaims it.
        h.Run(Set("Need the station level the item needs", "false"), "click \"Bronze axe\"");
        Assert.Contains("Reclaimed Bronze axe", h.Run("wait 1", "click CraftButton"));
    }
}
