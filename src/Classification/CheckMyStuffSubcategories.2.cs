using System;

namespace CheckMyStuff.Classification
{
    public static class CheckMyStuffSubcategories
    {
        public const string AllTypes = "AllTypes";
        public const string Fermentables = "Fermentables";
        public const string CookingIngredients = "CookingIngredients";
        public const string RawFood = "RawFood";
        public const string OtherIngredients = "OtherIngredients";
        public const string SmeltingAndProcessing = "SmeltingAndProcessing";
        public const string BuildingMaterials = "BuildingMaterials";
        public const string CraftingMaterials = "CraftingMaterials";
        public const string OtherMaterials = "OtherMaterials";
        public const string Weapons = "Weapons";
        public const string Armor = "Armor";
        public const string Shields = "Shields";
        public const string Ammo = "Ammo";
        public const string Tools = "Tools";
        public const string Accessories = "Accessories";
        public const string Food = "Food";
        public const string MeadsAndPotions = "MeadsAndPotions";
        public const string OtherConsumables = "OtherConsumables";
        public const string SeedsAndPlanting = "SeedsAndPlanting";
        public const string FarmingMaterials = "FarmingMaterials";
        public const string Trophies = "Trophies";
        public const string TraderGoods = "TraderGoods";
        public const string OtherValuables = "OtherValuables";
        public const string Customization = "Customization";
        public const string Miscellaneous = "Miscellaneous";

        private static readonly string[] Ingredients = { AllTypes, Fermentables, CookingIngredients, RawFood, OtherIngredients };
        private static readonly string[] BuildAndCraft = { AllTypes, SmeltingAndProcessing, BuildingMaterials, CraftingMaterials, OtherMaterials };
        private static readonly string[] Equipment = { AllTypes, Weapons, Armor, Shields, Ammo, Tools, Accessories };
        private static readonly string[] Consumables = { AllTypes, Food, MeadsAndPotions, OtherConsumables };
        private static readonly string[] Greenhouse = { AllTypes, SeedsAndPlanting, FarmingMaterials };
        private static readonly string[] TrophyOptions = { AllTypes, Trophies };
        private static readonly string[] Valuables = { AllTypes, TraderGoods, OtherValuables };
        private static readonly string[] Misc = { AllTypes, Customization, Miscellaneous };

        public static string[] GetOptions(CheckMyStuffCategory category)
        {
            switch (category)
            {
                case CheckMyStuffCategory.Ingredients: return (string[])Ingredients.Clone();
                case CheckMyStuffCategory.BuildAndCraft: return (string[])BuildAndCraft.Clone();
                case CheckMyStuffCategory.Equipment: return (string[])Equipment.Clone();
                case CheckMyStuffCategory.Consumables: return (string[])Consumables.Clone();
                case CheckMyStuffCategory.Greenhouse: return (string[])Greenhouse.Clone();
                case CheckMyStuffCategory.Trophies: return (string[])TrophyOptions.Clone();
                case CheckMyStuffCategory.Valuables: return (string[])Valuables.Clone();
                case CheckMyStuffCategory.Misc: return (string[])Misc.Clone();
                default: return new[] { AllTypes };
            }
        }

        public static bool IsValid(CheckMyStuffCategory category, string subcategory)
        {
            if (string.IsNullOrEmpty(subcategory)) return false;
            foreach (string option in GetOptions(category))
            {
                if (string.Equals(option, subcategory, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static string Normalize(CheckMyStuffCategory category, string subcategory)
        {
            return IsValid(category, subcategory) ? subcategory : AllTypes;
        }
    }
}
