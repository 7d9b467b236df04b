using System;

namespace CheckMyStuff.Classification
{
    public static class CheckMyStuffCategoryNames
    {
        public static CheckMyStuffCategory[] GetSelectableCategories()
        {
            CheckMyStuffCategory[] categories = {
                CheckMyStuffCategory.Consumables,
                CheckMyStuffCategory.Equipment,
                CheckMyStuffCategory.Greenhouse,
                CheckMyStuffCategory.Ingredients,
                CheckMyStuffCategory.BuildAndCraft,
                CheckMyStuffCategory.Misc,
                CheckMyStuffCategory.Trophies
            };

            Array.Sort(categories, delegate(CheckMyStuffCategory left, CheckMyStuffCategory right)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(ToDisplayName(left), ToDisplayName(right));
            });
            return categories;
        }

        public static string ToDisplayName(CheckMyStuffCategory category)
        {
            if (category == CheckMyStuffCategory.BuildAndCraft) return "Materials";
            if (category == CheckMyStuffCategory.Greenhouse) return "Garden";
            return category.ToString();
        }
    }
}
