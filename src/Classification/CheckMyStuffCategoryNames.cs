/*
 * Supplies the category list offered for selection and the names shown to players.
 */
using System;

namespace CheckMyStuff.Classification
{
    public static class CheckMyStuffCategoryNames
    {
        public static CheckMyStuffCategory[] GetSelectableCategories()
        {
            // A new array is built on each call, so callers may reorder or change it freely.
            CheckMyStuffCategory[] categories =
            {
                CheckMyStuffCategory.Consumables,
                CheckMyStuffCategory.Equipment,
                CheckMyStuffCategory.Greenhouse,
                CheckMyStuffCategory.Ingredients,
                CheckMyStuffCategory.BuildAndCraft,
                CheckMyStuffCategory.Misc,
                CheckMyStuffCategory.Trophies
            };

            // Sorting by shown name, not enum order, gives: Consumables, Equipment, Garden,
            // Ingredients, Materials, Misc, Trophies.
            Array.Sort(categories, delegate(CheckMyStuffCategory left, CheckMyStuffCategory right)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(ToDisplayName(left), ToDisplayName(right));
            });

            return categories;
        }

        /// <summary>
        /// Two categories are renamed for display; every other one uses its enum name.
        /// </summary>
        public static string ToDisplayName(CheckMyStuffCategory category)
        {
            if (category == CheckMyStuffCategory.BuildAndCraft) return "Materials";
            if (category == CheckMyStuffCategory.Greenhouse) return "Garden";
            return category.ToString();
        }
    }
}
