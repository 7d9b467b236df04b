namespace CheckMyStuff.Classification
{
    public enum ClassificationStatus
    {
        Unclassified,
        AutoDerived,
        ManualOverride
    }

    public enum EvidenceKind
    {
        NativeItemType,
        Recipe,
        CookingStation,
        Fermenter,
        SmelterInput,
        SmelterOutput,
        PlantRelationship,
        TraderValue,
        QuestFlag,
        ExplicitOverride,
        AssetPath,
        RecipeAsset
    }
}
