/*
 * Decides whether a list entry names an item. It checks the item's prefab name first, then a
 * custom group from the config, whose members are checked the same way. Last comes a built-in
 * group worked out from the item's type, skill, food values or the game's smelter and plant data.
 * The custom groups and the data-derived sets are built on first use and cached. ResetCustom drops
 * the custom cache, so the config text is parsed again on the next match.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace OdinsReclaim;

/// How the list entries match items. Prefab names match first; custom groups match
/// their own entries; then the built-in groups (armour, ammo, potions...) match from
/// the item's own data.
internal static class Groups
{
    /// <summary>
    /// Null until the first lookup; keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, List<string>> s_custom;

    internal static void ResetCustom() => s_custom = null;

    internal static bool Matches(string entry, ItemDrop.ItemData item, int depth = 0)
    {
        // The depth limit ends group cycles: with A=B;B=A, matching A recurses until depth 5 and
        // returns false.
        if (string.IsNullOrEmpty(entry) || item?.m_shared == null || depth > 4)
            return false;
        if (string.Equals(entry, Yields.PrefabName(item), StringComparison.OrdinalIgnoreCase))
            return true;
        // A custom group shadows a built-in group of the same name: if none of its members match,
        // the built-in check is not tried.
        if (Custom().TryGetValue(entry, out List<string> children))
        {
            foreach (string child in children)
                if (Matches(child, item, depth + 1))
                    return true;
            return false;
        }
        return BuiltIn(entry, item);
    }

    /// <summary>
    /// True as soon as any entry matches; an empty list matches nothing.
    /// </summary>
    internal static bool AnyMatch(List<string> entries, ItemDrop.ItemData item)
    {
        foreach (string entry in entries)
            if (Matches(entry, item))
                return true;
        return false;
    }

    /// Custom groups: "Name=prefab,prefab,group;Name2=..." in one config box.
    private static Dictionary<string, List<string>> Custom()
    {
        if (s_custom != null)
            return s_custom;
        s_custom = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string piece in (Settings.CustomGroups.Value ?? "").Split(';'))
        {
            int eq = piece.IndexOf('=');
            // Pieces without a name before '=' are skipped, so in "Metal=Iron,Copper;Bad" only
            // Metal is kept.
            if (eq <= 0)
                continue;
            string name = piece.Substring(0, eq).Trim();
            var prefabs = Settings.SplitList(piece.Substring(eq + 1));
            // A group with no members is dropped, and a repeated name keeps the later definition.
            if (name.Length > 0 && prefabs.Count > 0)
                s_custom[name] = prefabs;
        }
        return s_custom;
    }

    // Boss trophies are kept out of the trophy groups and have their own group.
    private static readonly HashSet<string> BossTrophies = new(StringComparer.OrdinalIgnoreCase)
    {
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
        "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader",
    };

    /// <summary>
    /// Reached only when the entry is neither the prefab name nor a custom group.
    /// </summary>
    private static bool BuiltIn(string group, ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        var type = shared.m_itemType;
        // Weapon means a one- or two-handed weapon or a bow, which the skill checks below narrow
        // down.
        bool isWeapon = type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        // Any positive food, stamina or eitr value marks food; consumables with none count as
        // potions.
        bool isFood = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        // Empty when the item has no prefab name, so the set lookups below get a non-null key.
        string prefab = Yields.PrefabName(item) ?? "";
        // Spaces are removed and case is ignored, so "Boss Trophies" reaches the bosstrophies
        // case.
        switch (group.Replace(" ", "").ToLowerInvariant())
        {
            case "all": return true;
            case "food": return type == ItemDrop.ItemData.ItemType.Consumable && isFood;
            case "potion" or "potions": return type == ItemDrop.ItemData.ItemType.Consumable && !isFood;
            case "fish": return type == ItemDrop.ItemData.ItemType.Fish;
            case "swords": return isWeapon && shared.m_skillType == Skills.SkillType.Swords;
            case "axes": return isWeapon && shared.m_skillType == Skills.SkillType.Axes;
            case "clubs": return isWeapon && shared.m_skillType == Skills.SkillType.Clubs;
            case "knives": return isWeapon && shared.m_skillType == Skills.SkillType.Knives;
            // Pickaxes also match tools, not only weapons.
            case "pickaxes": return shared.m_skillType == Skills.SkillType.Pickaxes && (isWeapon || type == ItemDrop.ItemData.ItemType.Tool);
            case "polearms": return isWeapon && shared.m_skillType == Skills.SkillType.Polearms;
            case "spears": return isWeapon && shared.m_skillType == Skills.SkillType.Spears;
            case "bows": return isWeapon && shared.m_skillType == Skills.SkillType.Bows;
            case "crossbows": return isWeapon && shared.m_skillType == Skills.SkillType.Crossbows;
            case "shields": return type == ItemDrop.ItemData.ItemType.Shield;
            case "armour" or "armor": return type is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Hands;
            case "helmets": return type == ItemDrop.ItemData.ItemType.Helmet;
            case "ammo" or "ammunition": return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            case "utility" or "utilities": return type == ItemDrop.ItemData.ItemType.Utility;
            case "trinkets": return type == ItemDrop.ItemData.ItemType.Trinket;
            case "tools": return type == ItemDrop.ItemData.ItemType.Tool;
            // Equipment covers torch-type items only.
            case "equipment": return type == ItemDrop.ItemData.ItemType.Torch;
            // The boss trophy list splits trophies between this group and the next, with no
            // overlap.
            case "trophy" or "trophies": return type == ItemDrop.ItemData.ItemType.Trophy && !BossTrophies.Contains(prefab);
            case "bosstrophy" or "bosstrophies": return type == ItemDrop.ItemData.ItemType.Trophy && BossTrophies.Contains(prefab);
            case "materials": return type == ItemDrop.ItemData.ItemType.Material;
            case "misc" or "miscellaneous": return type == ItemDrop.ItemData.ItemType.Misc;
            case "customizations": return type == ItemDrop.ItemData.ItemType.Customization;
            // These five groups rebuild their sets first if needed.
            case "ores": Build(); return s_ores.Contains(prefab);
            case "metals": Build(); return s_metals.Contains(prefab);
            case "woods": Build(); return s_woods.Contains(prefab);
            case "seeds": Build(); return s_seeds.Contains(prefab);
            case "crops": Build(); return s_crops.Contains(prefab);
            // An unknown group name matches nothing.
            default: return false;
        }
    }

    // The Ores/Metals/Woods/Seeds/Crops groups, from the game's own data:
    // the smelters' recipes, and the cultivator's plantable pieces: the seed is the piece's
    // resource list, the crop is what the grown plant yields when picked.
    private static HashSet<string> s_ores, s_metals, s_woods, s_seeds, s_crops;
    /// <summary>
    /// The ObjectDB the sets were built from; a different instance makes Build start over.
    /// </summary>
    private static ObjectDB s_builtFor;

    private static void Build()
    {
        if (s_ores != null && s_builtFor == ObjectDB.instance)
            return;
        s_builtFor = ObjectDB.instance;
        s_ores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        s_metals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        s_woods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        s_seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        s_crops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var scene = ZNetScene.instance;
            // Charcoal kiln inputs become woods; for the two other smelters the inputs are ores
            // and the outputs metals.
            foreach (string smelterName in new[] { "smelter", "blastfurnace", "charcoal_kiln" })
            {
                // A missing scene or prefab, or a prefab without a Smelter, is skipped.
                var smelter = scene ? scene.GetPrefab(smelterName)?.GetComponent<Smelter>() : null;
                if (!smelter)
                    continue;
                foreach (var conversion in smelter.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null)
                        continue;
                    if (smelterName == "charcoal_kiln")
                        s_woods.Add(conversion.m_from.gameObject.name);
                    else
                    {
                        s_ores.Add(conversion.m_from.gameObject.name);
                        s_metals.Add(conversion.m_to.gameObject.name);
                    }
                }
            }
            // Plants are found through the pieces the Cultivator item can place.
            var cultivator = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>() : null;
            PieceTable plantable = cultivator ? cultivator.m_itemData.m_shared.m_buildPieces : null;
            if (plantable != null)
                foreach (var pieceObj in plantable.m_pieces)
                {
                    var plant = pieceObj ? pieceObj.GetComponent<Plant>() : null;
                    var piece = pieceObj ? pieceObj.GetComponent<Piece>() : null;
                    if (!plant || !piece)
                        continue;
                    // What a plant piece costs to place counts as its seed.
                    foreach (Piece.Requirement req in piece.m_resources)
                        if (req?.m_resItem)
                            s_seeds.Add(req.m_resItem.gameObject.name);
                    // Whatever each grown form yields when picked counts as a crop.
                    foreach (var grown in plant.m_grownPrefabs)
                    {
                        var pickable = grown ? grown.GetComponent<Pickable>() : null;
                        if (pickable && pickable.m_itemPrefab)
                            s_crops.Add(pickable.m_itemPrefab.gameObject.name);
                    }
                }
        }
        catch (Exception e)
        {
            // After a failure the sets keep what was added so far, and since s_builtFor is already
            // set they are not rebuilt for the same ObjectDB.
            Plugin.Log.LogWarning("Couldn't build the Ores/Metals/Woods/Seeds/Crops groups: " + e.Message);
        }
    }

}
