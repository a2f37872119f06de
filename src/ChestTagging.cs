/*
 * Lets a single chest carry a storage-category tag or a Dump tag, stored as one string var on that
 * chest's ZDO, and turns tags into the names and rich-text lines shown to players. Every stored or
 * typed value passes through Normalize, so only a canonical name from PickerOrder, Dump, or the
 * empty string for Auto is ever written or returned. Reads go through TagOf, which reaches the
 * chest's private network view and treats any failure as Auto. Writes go through TryWrite, which
 * refuses unusable or open chests and takes ownership before setting the var.
 */
namespace BrireNo;

using System;
using HarmonyLib;
using UnityEngine;

// =====================================================================================
// v1.6 - Per-chest Tag Picker.
//
// The tag is saved on that chest's ZDO only - it never follows the stack.
//
// The tag is one string ZDO var: "" / missing = Auto (normal item-based sorting), or one
// of: FoodKitchen, Seeds, WoodFuel, StoneBuilding, OresMetals, PartsCores, HidesDrops,
// Trophies, Valuables, GearAmmo (the existing SortCategory names) or Dump.
// =====================================================================================
internal static class ChestTagging
{
    public const string Key = "ralnenex_rl_chest_tag";
    public const string Auto = "";                // also "Auto", empty, unknown -> untagged
    public const string Dump = "Dump";

    /// <summary>
    /// Stable hash of Key, computed once when the class is first used. Read and Write here pass the
    /// string key instead.
    /// </summary>
    public static readonly int KeyHash = StringExtensionMethods.GetStableHashCode(Key);

    /// <summary>
    /// Sets the order in which the picker lists categories and also acts as Normalize's whitelist:
    /// a SortCategory missing from this array can't be stored as a tag and reads back as Auto.
    /// </summary>
    public static readonly SortCategory[] PickerOrder =
    {
        SortCategory.FoodKitchen, SortCategory.Seeds, SortCategory.WoodFuel, SortCategory.StoneBuilding,
        SortCategory.OresMetals, SortCategory.PartsCores, SortCategory.HidesDrops, SortCategory.Trophies,
        SortCategory.Valuables, SortCategory.GearAmmo
    };

    /// <summary>
    /// Tagging counts as on only when both the master switch and EnableChestTags are set, and it is
    /// false before Cfg.Bind has run.
    /// </summary>
    public static bool Active => Cfg.IsActive && Cfg.EnableChestTags != null && Cfg.EnableChestTags.Value;

    /// <summary>
    /// Harmony field reference to Container's private m_nview, created once and reused by every
    /// NView call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> s_nview =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    /// <summary>
    /// Display name for a category. Any value outside the ten listed falls back to its enum name.
    /// </summary>
    public static string Friendly(SortCategory c)
    {
        switch (c)
        {
            case SortCategory.FoodKitchen: return "Food & Kitchen";
            case SortCategory.Seeds: return "Seeds";
            case SortCategory.WoodFuel: return "Wood & Fuel";
            case SortCategory.StoneBuilding: return "Stone & Building";
            case SortCategory.OresMetals: return "Ores & Metals";
            case SortCategory.PartsCores: return "Parts & Cores";
            case SortCategory.HidesDrops: return "Hides & Drops";
            case SortCategory.Trophies: return "Trophies";
            case SortCategory.Valuables: return "Valuables";
            case SortCategory.GearAmmo: return "Gear & Ammo";
            default: return c.ToString();
        }
    }

    /// <summary>Normalize a stored/typed tag to the canonical string or "" for untagged.</summary>
    public static string Normalize(string raw)
    {
        // Null and surrounding whitespace collapse to empty, and every comparison ignores case: '
        // seeds ' gives Seeds, 'DUMP' gives Dump and 'clear' gives Auto.
        string t = (raw ?? "").Trim();
        if (t.Length == 0 || t.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Clear", StringComparison.OrdinalIgnoreCase)) return Auto;
        if (t.Equals(Dump, StringComparison.OrdinalIgnoreCase)) return Dump;
        foreach (SortCategory sc in PickerOrder)
            if (t.Equals(sc.ToString(), StringComparison.OrdinalIgnoreCase)) return sc.ToString();
        // Any other text, such as a misspelled category, is also turned into Auto rather than
        // kept.
        return Auto;
    }

    /// <summary>
    /// Returns null for both Auto and Dump, so this result can't tell them apart; TagOf's string
    /// can.
    /// </summary>
    public static SortCategory? CategoryOfTag(string tag)
    {
        string t = Normalize(tag);
        if (t.Length == 0 || t == Dump) return null;
        // At this point Normalize can only have returned a name taken from PickerOrder, so
        // Enum.Parse always finds a match.
        return (SortCategory)Enum.Parse(typeof(SortCategory), t);
    }

    public static string FriendlyName(string tag)
    {
        string t = Normalize(tag);
        if (t.Length == 0) return "Auto";
        if (t == Dump) return "Dump Chest";
        // Here t must be a category name, so CategoryOfTag has a value. For example, 'woodfuel'
        // becomes 'Wood & Fuel'.
        return Friendly(CategoryOfTag(t).Value);
    }

    /// <summary>Hover line for a tagged chest, or null when untagged.</summary>
    public static string HoverLine(string tag)
    {
        string t = Normalize(tag);
        if (t.Length == 0) return null;
        // The label is wrapped in rich-text color tags, with Dump using its own color and wording.
        if (t == Dump) return "<color=#ff8844>[Dump Chest]</color>";
        return "<color=#ffd070>[" + FriendlyName(t) + "]</color>";
    }

    public static string Toast(string tag)
    {
        string t = Normalize(tag);
        return t.Length == 0 ? "Chest tag cleared (Auto)" : "Chest tagged: " + FriendlyName(t);
    }

    // ------------------------------------------------------------- ZDO access

    public static string Read(ZDO zdo)
    {
        // A missing ZDO reads as untagged.
        if (zdo == null) return Auto;
        // Stored string, default "".
        return Normalize(zdo.GetString(Key, ""));
    }

    public static void Write(ZDO zdo, string tag)
    {
        if (zdo == null) return;
        zdo.Set(Key, Normalize(tag));   // "" clears it
    }

    /// <summary>A chest's ZDO should only be written by whoever owns it.</summary>
    public static bool TryWrite(Container c, string tag, out string error)
    {
        // Checks run in order: a valid view with a ZDO, then nobody using the chest, then
        // ownership. On failure, error holds a message for the player and nothing is written.
        error = null;
        ZNetView nv = NView(c);
        if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
        {
            error = "This chest can't be tagged.";
            return false;
        }
        if (c.IsInUse())
        {
            error = "Someone is using this chest - close it first.";
            return false;
        }
        // Ownership is taken before the write, so the var is set while this client holds it.
        if (!nv.IsOwner()) nv.ClaimOwnership();
        Write(nv.GetZDO(), tag);
        return true;
    }

    // ------------------------------------------------------------- chest lookup

    public static ZNetView NView(Container c)
    {
        if (c == null) return null;
        // Any exception from the field access yields null, which TryWrite reports as untaggable
        // and TagOf reads as Auto.
        try { return s_nview(c); } catch { return null; }
    }

    /// <summary>The chest's tag ("" = Auto / unreadable / not a chest).</summary>
    public static string TagOf(Container c)
    {
        // Any exception while reading the view or the ZDO is caught, so a chest that can't be read
        // is reported as Auto rather than failing the caller.
        try
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid()) return Auto;
            return Read(nv.GetZDO());
        }
        catch { return Auto; }
    }

    public static SortCategory? CategoryOf(Container c)
    {
        // Gives the category for a category-tagged chest and null for Auto and Dump alike.
        return CategoryOfTag(TagOf(c));
    }
}
