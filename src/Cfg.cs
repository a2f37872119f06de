/*
 * Declares every user setting of the add-on in a BepInEx config file and keeps the entries in
 * static fields that the rest of the code reads. Bind must run once before anything reads Cfg:
 * every entry is null until then, and IsActive reports false while Enabled is unset. Bind creates
 * the General switches first, then one Min/Max pair per storage category through AddCategory, then
 * the per-item override string. Each entry meant to be shared is also appended to Synced, and the
 * two local-only entries, ChestTagModifier and DebugLogging, are left out of it.
 */
namespace BrireNo;

using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Holds the Min and Max entries bound for one Category together with the section they were bound
/// in. AddCategory builds one of these per category and stores it in Cfg.Categories.
/// </summary>
internal sealed class CategoryConfig
{
    public Category Category;
    public string Section;
    public ConfigEntry<int> Min;
    public ConfigEntry<int> Max;
}

/// <summary>
/// Passed as the tag object of each ConfigDescription. Order ranks an entry within its section and
/// IsAdvanced marks it as advanced. Both are nullable, so an entry can set just one of them.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdvanced;
}

internal static class Cfg
{
    /// <summary>
    /// The leading digit of each section name keeps the sections in that order when sorted by name:
    /// 0 for General, 1 to 7 for the categories and 8 for the overrides.
    /// </summary>
    public const string GeneralSection = "0 - General";
    public const string OverridesSection = "8 - Per-Item Overrides";

    /// <summary>
    /// AddCategory fills this with one entry per category passed in Bind, so it stays empty until
    /// Bind has run.
    /// </summary>
    public static readonly Dictionary<Category, CategoryConfig> Categories = new Dictionary<Category, CategoryConfig>();
    /// <summary>
    /// Collects every entry whose value is meant to be shared, in the order Bind adds them.
    /// ChestTagModifier and DebugLogging are absent because their descriptions mark them as local
    /// only.
    /// </summary>
    public static readonly List<ConfigEntryBase> Synced = new List<ConfigEntryBase>();

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> OverrideCookKeep;
    public static ConfigEntry<bool> VillagersIgnoreFoodMin;
    public static ConfigEntry<bool> BuildersRespectMin;
    public static ConfigEntry<bool> DebugLogging;
    public static ConfigEntry<bool> ProtectSpecialWood;
    public static ConfigEntry<bool> CleanerBannerMenu;
    public static ConfigEntry<bool> PreventBurnedFood;
    public static ConfigEntry<bool> CookUsesExtraStations;
    public static ConfigEntry<bool> CookProcessesFish;
    public static ConfigEntry<bool> BrewerCraftsMeadBases;
    public static ConfigEntry<bool> SmartStorekeeperSorting;
    public static ConfigEntry<string> StorekeeperSortMode;
    // v1.6 Tag Picker
    public static ConfigEntry<bool> EnableChestTags;
    public static ConfigEntry<KeyCode> ChestTagModifier;
    public static ConfigEntry<bool> KeeperRespectsMeatCap;
    public static ConfigEntry<string> PerItemOverrides;

    /// <summary>
    /// Appended to the description of every entry that also goes into Synced, so the two local
    /// entries are the only ones without it.
    /// </summary>
    private const string SyncNote =
        " [Synced: on a dedicated server only admins (adminlist.txt) can change this.]";

    /// <summary>
    /// Stays false until Bind has assigned Enabled, so any code that checks this early treats the
    /// add-on as switched off.
    /// </summary>
    public static bool IsActive => Enabled != null && Enabled.Value;

    /// <summary>
    /// Each cfg.Bind call returns the value already stored in the file when one exists, and the
    /// default given here otherwise.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // The Order values fall from 100 down through the General section, which ranks the entries
        // by those numbers rather than by key name.
        Enabled = cfg.Bind(GeneralSection, "Enabled", true,
            new ConfigDescription(
                "Master switch. When off, Vikings for Hire behaves exactly as it does without this mod."
                + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 100 }));

        OverrideCookKeep = cfg.Bind(GeneralSection, "OverrideCookKeep", true,
            new ConfigDescription(
                "Cauldron dishes chosen at the banner use this mod's Max for their category " +
                "(e.g. Cooked & Baked Food Max 50) instead of Vikings for Hire's fixed CookKeep (10). " +
                "A manual banner limit still wins." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 90 }));

        VillagersIgnoreFoodMin = cfg.Bind(GeneralSection, "VillagersIgnoreFoodMin", false,
            new ConfigDescription(
                "Off: hungry residents also respect the Min reserve when eating food/honey from chests, " +
                "so your last few dishes stay for you. On: residents may eat below Min " +
                "(crafters, cooks, stokers and farmers still respect Min)." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 80 }));

        BuildersRespectMin = cfg.Bind(GeneralSection, "BuildersRespectMin", true,
            new ConfigDescription(
                "Builders supplying Architect blueprints also leave the Min reserve in your chests. " +
                "Turn off to let builders use everything." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 70 }));
        ProtectSpecialWood = cfg.Bind(GeneralSection, "ProtectSpecialWood", true,
            new ConfigDescription(
                "Villagers never burn Fine wood, Core wood, Ancient bark, Yggdrasil wood, Blackwood " +
                "(or any other non-Wood kiln/fuel wood, modded ones included) in fireplaces, hearths, " +
                "ovens, smelters or the charcoal kiln. Only plain Wood is used as fuel / turned into coal. " +
                "Crafting and building with them is unaffected." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 65 }));
        CleanerBannerMenu = cfg.Bind(GeneralSection, "CleanerBannerMenu", true,
            new ConfigDescription(
                "Settlement banner resource-limits menu: hides unused [item_...] entries, shows the cap really in force on each row " +
                "(Banner 300 (min 10) / Global max 50 (min 10)) and adds -10/+10, -50/+50, -100/+100 and 'Use global' buttons " +
                "when editing an item. Banner values are only written when you press a button or save." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 64 }));
        PreventBurnedFood = cfg.Bind(GeneralSection, "PreventBurnedFood", true,
            new ConfigDescription(
                "Food on cooking racks, iron cooking stations and stone ovens never overcooks into coal: " +
                "once cooked it simply stays cooked until a villager or player takes it." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 63 }));
        CookUsesExtraStations = cfg.Bind(GeneralSection, "CookUsesExtraStations", true,
            new ConfigDescription(
                "The cook also crafts at every cooking crafting station in the settlement - Food Preparation Table, " +
                "Mead Ketill and modded cooking stations (any station whose recipes are mostly food / dough / mead bases). " +
                "Their dishes appear in the banner's 'What the cook makes' list. " +
                "Workbenches, forges and other non-food stations are never used. Station level, banner limits, Max caps, CookKeep and Min reserves all apply." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 62 }));
        CookProcessesFish = cfg.Bind(GeneralSection, "CookProcessesFish", true,
            new ConfigDescription(
                "The cook fillets caught fish (Perch, Pike, ...) from your chests into Raw fish at the station " +
                "the game's recipe needs (Food Preparation Table), up to Raw fish's Max. Whole fish may be used " +
                "down to 0 for this (their Raw Meats Min is ignored only here)." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 61 }));
        BrewerCraftsMeadBases = cfg.Bind(GeneralSection, "BrewerCraftsMeadBases", true,
            new ConfigDescription(
                "When the brewer has nothing to tap or load, it crafts mead bases (any recipe whose output goes into a fermenter, modded ones included) " +
                "at the station the recipe needs - Mead Ketill, Cauldron or a modded brewing station - respecting station level, " +
                "the mead base's cap, the finished mead's cap (no bases for a mead you already have enough of) and ingredient Min reserves. " +
                "While on, the cook leaves mead bases to the brewer and sticks to food, doughs, uncooked dishes and fish. " +
                "Turn off if your settlement has no brewer and you want the cook to make mead bases." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 60 }));
        SmartStorekeeperSorting = cfg.Bind(GeneralSection, "SmartStorekeeperSorting", true,
            new ConfigDescription(
                "Smarter chest sorting for workers and the storekeeper: items go to (1) a signed chest that accepts them, " +
                "(2) an unsigned chest that holds only that item, (3) an empty unsigned chest, (4) an unsigned chest holding " +
                "only that item's category, then (5) Vikings for Hire's usual choice. When idle, the storekeeper also splits mixed unsigned " +
                "chests: the most plentiful item stays, other items move to a cleaner chest, one whole pile at a time with no back-and-forth. " +
                "StorekeeperSortMode picks by-category (default) or single-item chests. " +
                "Sorting never uses Min reserves." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 59 }));
        // AcceptableValueList limits this entry to the two listed strings. BepInEx replaces any
        // other stored value with the first one, ByCategory, and the match is exact, including
        // case.
        StorekeeperSortMode = cfg.Bind(GeneralSection, "StorekeeperSortMode", "ByCategory",
            new ConfigDescription(
                "How SmartStorekeeperSorting groups chests. ByCategory (default): chests hold one storage category - " +
                "Food & Kitchen, Seeds, Wood & Fuel, Stone & Building, Ores & Metals, Parts & Cores, Trophies, " +
                "Valuables, Gear & Ammo, Hides & Drops. Items go to a signed chest, then a chest of the same category, " +
                "then the closest empty chest; a chest with one category is left alone and only items of a foreign category " +
                "are moved out. SingleItem: the 1.3/1.4 behaviour - one item type per chest." + SyncNote,
                new AcceptableValueList<string>("ByCategory", "SingleItem"),
                new ConfigurationManagerAttributes { Order = 59 }));
        KeeperRespectsMeatCap = cfg.Bind(GeneralSection, "KeeperRespectsMeatCap", true,
            new ConfigDescription(
                "The keeper stops feeding (breeding) and culling an animal species while every raw meat it drops is at " +
                "its cap (banner limit, per-item override or Raw Meats Max). Species whose meat is under the cap are fed and culled as usual." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 57 }));

        EnableChestTags = cfg.Bind(GeneralSection, "EnableChestTags", true,
            new ConfigDescription(
                "Per-chest Tag Picker: hold ChestTagModifier and press Use on a chest to tag it Dump or one of the 10 storage " +
                "categories (or Clear = Auto). The tag is saved on that chest only (stacked chests never share tags). " +
                "Tagged chests only receive items of their category; the storekeeper moves wrong-category items out of them " +
                "and never pulls their own category out. " +
                "A Dump Chest tag makes it an inbox: no worker deposits into it and the storekeeper empties it completely " +
                "(never a Private / Do-not-touch chest)." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 56 }));
        // Left out of Synced: the key is per player, so each client keeps its own choice.
        ChestTagModifier = cfg.Bind(GeneralSection, "ChestTagModifier", KeyCode.LeftAlt,
            new ConfigDescription(
                "Key to hold while pressing Use on a chest to open the Tag Picker (local only, not synced - each player picks their own).",
                null, new ConfigurationManagerAttributes { Order = 1 }));
        // Local only like ChestTagModifier. It is the one General entry flagged IsAdvanced.
        DebugLogging = cfg.Bind(GeneralSection, "DebugLogging", false,
            new ConfigDescription(
                "Log classification and limit decisions to the BepInEx log (local only, not synced).",
                null, new ConfigurationManagerAttributes { Order = 0, IsAdvanced = true }));

        // The shared General switches are registered here. The category pairs are added inside
        // AddCategory and PerItemOverrides after its own Bind.
        Synced.Add(Enabled);
        Synced.Add(OverrideCookKeep);
        Synced.Add(VillagersIgnoreFoodMin);
        Synced.Add(BuildersRespectMin);
        Synced.Add(ProtectSpecialWood);
        Synced.Add(CleanerBannerMenu);
        Synced.Add(PreventBurnedFood);
        Synced.Add(CookUsesExtraStations);
        Synced.Add(CookProcessesFish);
        Synced.Add(BrewerCraftsMeadBases);
        Synced.Add(SmartStorekeeperSorting);
        Synced.Add(StorekeeperSortMode);
        Synced.Add(KeeperRespectsMeatCap);
        Synced.Add(EnableChestTags);

        // Defaults are given as (min, max). For example, Cooked & Baked keeps 10 in reserve and
        // caps at 50, while Non-Food reserves 30 and caps at 1000, the top of the range
        // AddCategory allows.
        AddCategory(cfg, Category.CookedBaked, "1 - Cooked & Baked Food", 10, 50,
            "grilled/cooked meats and fish, baked bread and pies, cauldron dishes, jams, soups, sausages");
        AddCategory(cfg, Category.UnbakedBases, "2 - Unbaked Food & Mead Bases", 10, 50,
            "bread dough, uncooked pies/platters (oven inputs) and mead bases (fermenter inputs)");
        AddCategory(cfg, Category.MeadsPotions, "3 - Meads & Potions", 10, 50,
            "finished meads, potions, wines and other drinks from the fermenter");
        AddCategory(cfg, Category.RawMeats, "4 - Raw Meats", 10, 200,
            "raw boar/deer/wolf/lox/serpent/hare/chicken meat, neck tails, raw fish");
        AddCategory(cfg, Category.Seeds, "5 - Seeds", 10, 100,
            "crop seeds (carrot, turnip, onion) and tree seeds (pine cones, fir cones, beech/birch seeds, acorns)");
        AddCategory(cfg, Category.CropsForage, "6 - Crops & Forageables", 10, 200,
            "carrots, turnips, onions, barley, flax, berries, mushrooms, dandelions, thistle, honey and similar");
        AddCategory(cfg, Category.NonFood, "7 - Non-Food Resources", 30, 1000,
            "wood, stone, ores, metals, coal, hides, leather, resin, trophies and every other material");

        // Bound with no acceptable-value range, so any string is stored exactly as typed. The
        // empty default means no per-item overrides.
        PerItemOverrides = cfg.Bind(OverridesSection, "Overrides", "",
            new ConfigDescription(
                "Exact per-item limits that replace the category values. "
                + "Format: Item:Min:Max, comma separated, e.g. 'Wood:50:2000, Honey:20:300, Sausages:5:20'. "
                + "Item can be the prefab name (Wood), the in-game name (Fine wood) or the $token. "
                + "0 = no reserve / no cap. Values 0-50000." + SyncNote,
                null, new ConfigurationManagerAttributes { Order = 10 }));
        Synced.Add(PerItemOverrides);
    }

    /// <summary>
    /// Binds one category's Min and Max into that category's own section, records the pair in
    /// Categories and adds both entries to Synced.
    /// </summary>
    private static void AddCategory(ConfigFile cfg, Category cat, string section,
        int min, int max, string examples)
    {
        // One shared range for Min and Max. BepInEx clamps values outside it, so a Max of 5000 in
        // the file becomes 1000. Zero is allowed and, per the descriptions, means no reserve for
        // Min and no cap for Max.
        var range = new AcceptableValueRange<int>(0, 1000);
        var c = new CategoryConfig { Category = cat, Section = section };
        // Worked example of the reserve rule in this description: with Min 30 and 45 in stock, at
        // most 15 may be taken, and nothing at all once stock is 30 or lower.
        c.Min = cfg.Bind(section, "Min", min, new ConfigDescription(
            "Reserve: workers and residents will not take these items out of your chests when the settlement " +
            "holds this many or fewer, and never take more than (stock - Min). 0 = no reserve. " +
            "Covers " + examples + "." + SyncNote,
            range, new ConfigurationManagerAttributes { Order = 2 }));
        // Min and Max are bound independently and never compared here, so a Min above Max is kept
        // as configured.
        c.Max = cfg.Bind(section, "Max", max, new ConfigDescription(
            "Cap: workers stop gathering, farming, cooking, brewing or smelting these items once the settlement holds " +
            "this many. 0 = unlimited. " +
            "A limit set on a Settlement Banner (resource limits menu) overrides this cap for that settlement. " +
            "Covers " + examples + "." + SyncNote,
            range, new ConfigurationManagerAttributes { Order = 1 }));
        // Indexer assignment keeps one entry per Category key, and Bind passes each category
        // exactly once.
        Categories[cat] = c;
        Synced.Add(c.Min);
        Synced.Add(c.Max);
    }
}
