/*
 * Item categories, numbered from zero with Ingredients first.
 */
namespace CheckMyStuff.Classification;

public enum CheckMyStuffCategory {
    Ingredients = 0,
    BuildAndCraft,
    Equipment,
    Consumables,
    Greenhouse,
    Trophies,
    Valuables,
    Misc
}
