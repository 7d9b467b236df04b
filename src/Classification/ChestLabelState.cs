using System;
using System.Collections.Generic;

namespace CheckMyStuff.Classification
{
    public sealed class ChestLabelState
    {
        public ChestLabelState(CheckMyStuffCategory category, string subcategory, bool enabled, ItemTaxonomyPath selection = null)
            : this(category, subcategory, enabled, selection == null ? NoSelections : new[] { selection })
        {
        }

        public ChestLabelState(CheckMyStuffCategory category, string subcategory, bool enabled,
            IList<ItemTaxonomyPath> selections)
        {
            Category = category;
            Subcategory = subcategory;
            Enabled = enabled;
            List<ItemTaxonomyPath> valid = new List<ItemTaxonomyPath>();
            if (selections != null)
                foreach (ItemTaxonomyPath path in selections) if (path != null && path.Depth > 0) valid.Add(path);
            Selections = valid.AsReadOnly();
            Selection = valid.Count > 0 ? valid[0] : null;
        }

        public CheckMyStuffCategory Category { get; }
        public string Subcategory { get; }
        public bool Enabled { get; }
        public ItemTaxonomyPath Selection { get; }
        public IList<ItemTaxonomyPath> Selections { get; }

        // Explicit taxonomy selections take precedence over the legacy category/subcategory pair.
        public bool Accepts(CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory)
        {
            if (!Enabled) return false;
            if (Selections.Count > 0)
            {
                foreach (ItemTaxonomyPath selection in Selections)
                    if (TaxonomyOrganization.Matches(selection, itemPath)) return true;
                return false;
            }
            if (Category != category) return false;
            return Subcategory == CheckMyStuffSubcategories.AllTypes
                || string.Equals(Subcategory, legacySubcategory, StringComparison.Ordinal);
        }

        private static readonly ItemTaxonomyPath[] NoSelections = new ItemTaxonomyPath[0];
    }
}
