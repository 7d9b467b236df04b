namespace CheckMyStuff.Classification
{
    public enum CheckMyStuffCategory
    {
        Ingredients,
        BuildAndCraft,
        Equipment,
        Consumables,
        Greenhouse,
        Trophies,
        Valuables,
        Misc
    }
}
