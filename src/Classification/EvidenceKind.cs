/*
 * Kinds of evidence that can support an item's classification.
 */
namespace CheckMyStuff.Classification;

public enum EvidenceKind {
    NativeItemType = 0,
    Recipe, CookingStation, Fermenter, SmelterInput, SmelterOutput,
    PlantRelationship, TraderValue, QuestFlag, ExplicitOverride,
    AssetPath, RecipeAsset
}
