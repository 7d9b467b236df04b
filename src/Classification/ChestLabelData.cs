/*
 * Holds a chest's label in memory and decides whether an item belongs in that chest. A label
 * either carries taxonomy selections, which take priority whenever there are any, or falls back to
 * a main category plus a subcategory string. LabelWriteResult reports how a write to a label went.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CheckMyStuff.Classification
{
    // The label a container carries: its main category, its subcategory or ticked selections, and whether it is enabled.
    public sealed class ChestLabelState
    {
        /// <summary>
        /// Wraps one optional selection in a list; a null selection gives a label with no
        /// selections.
        /// </summary>
        public ChestLabelState(CheckMyStuffCategory category, string subcategory, bool enabled,
            ItemTaxonomyPath selection = null)
            : this(category, subcategory, enabled, selection == null
                ? NoSelections
                : new[] { selection })
        {
        }

        public ChestLabelState(CheckMyStuffCategory category, string subcategory, bool enabled,
            IList<ItemTaxonomyPath> selections)
        {
            Category = category;
            Subcategory = subcategory;
            Enabled = enabled;
            // Null entries and paths of depth zero are dropped, so Selections holds only usable
            // paths and Selection is the first of them or null.
            List<ItemTaxonomyPath> copies = new List<ItemTaxonomyPath>();
            if (selections != null)
            {
                foreach (ItemTaxonomyPath selection in selections)
                {
                    if (selection != null && selection.Depth > 0)
                    {
                        copies.Add(selection);
                    }
                }
            }

            Selections = copies.AsReadOnly();
            Selection = copies.Count > 0 ? copies[0] : null;
        }

        public CheckMyStuffCategory Category { get; }
        public string Subcategory { get; }
        public bool Enabled { get; }
        public ItemTaxonomyPath Selection { get; }
        public IList<ItemTaxonomyPath> Selections { get; }

        public bool Accepts(CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory)
        {
            if (!Enabled)
            {
                return false;
            }
            // Selections replace the category test: an item is accepted if any selection matches
            // its path, and rejected otherwise even when its category agrees.
            if (Selections.Count > 0)
            {
                foreach (ItemTaxonomyPath selection in Selections)
                {
                    if (TaxonomyOrganization.Matches(selection, itemPath))
                    {
                        return true;
                    }
                }

                return false;
            }

            // Without selections, the category must match and the subcategory must be AllTypes or
            // equal, case-sensitively, to the item's legacy subcategory. For example, an Equipment
            // label with Weapons accepts an Equipment item whose legacy subcategory is Weapons but
            // not one whose subcategory is Armor.
            return Category == category
                && (Subcategory == CheckMyStuffSubcategories.AllTypes
                    || string.Equals(Subcategory, legacySubcategory, StringComparison.Ordinal));
        }

        private static readonly ItemTaxonomyPath[] NoSelections = new ItemTaxonomyPath[0];
    }

    public enum LabelWriteResult
    {
        Written,

        Failed,

        Asked
    }
}
