/*
 * Reads and writes a chest's classification label as string and bool fields on the networked ZDO
 * behind a container, but only for player-placed containers with a valid network view. TryRead
 * rebuilds a ChestLabelState from those fields, remaps older category and subcategory values onto
 * taxonomy paths, and loads a merged list of same-depth selections when the list's head matches
 * the stored primary path. Every write method claims ZDO ownership first. A write then either
 * stores a flat category and subcategory while blanking the taxonomy fields, or stores the first
 * selection as the primary path plus a serialized list when more than one is given. TrySetEnabled
 * and TrySetSubcategory read the label and then rewrite it.
 */
using UnityEngine;

namespace CheckMyStuff.Classification
{
    /// <summary>
    /// Owns CheckMyStuff's confirmed per-chest ZDO storage contract.
    /// Reserved ZDO keys must not be reused by unrelated systems.
    /// </summary>
    public static class ChestLabelManager
    {
        /// <summary>
        /// Each key below names one field on the chest's ZDO; renaming a key means existing chests
        /// are read from a different, empty field.
        /// </summary>
        public const string CategoryZdoKey = "checkmystuff_category";
        public const string EnabledZdoKey = "checkmystuff_enabled";
        public const string SubcategoryZdoKey = "checkmystuff_subcategory";
        public const string TaxonomyTypeZdoKey = "checkmystuff_taxonomy_type";
        public const string TaxonomyCategoryZdoKey = "checkmystuff_taxonomy_category";
        public const string TaxonomySubcategoryZdoKey = "checkmystuff_taxonomy_subcategory";
        public const string TaxonomyItemZdoKey = "checkmystuff_taxonomy_item";
        public const string TaxonomyListZdoKey = "checkmystuff_taxonomy_list";
        public const string TaxonomySubsubcategoryZdoKey = "checkmystuff_taxonomy_subsubcategory";

        /// <summary>
        /// Requires a Piece that reports it was placed by a player, and a ZNetView found through
        /// GetView that is valid and has a ZDO; a null container, an unplaced piece or an unsynced
        /// view returns false.
        /// </summary>
        public static bool IsSupportedChest(Container container)
        {
            if (container == null)
            {
                return false;
            }

            Piece piece = container.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            ZNetView view = GetView(container);
            return view != null && view.IsValid() && view.GetZDO() != null;
        }

        public static bool TryRead(Container container, out ChestLabelState state)
        {
            state = null;
            if (!IsSupportedChest(container))
            {
                return false;
            }

            ZDO zdo = GetView(container).GetZDO();
            // The category is stored as its enum name and parsed case-sensitively, so an empty or
            // unknown string, including the empty value TryClear writes, reads as unlabeled.
            // IsDefined also rejects numeric strings, which Enum.TryParse accepts even for values
            // outside the enum.
            if (!System.Enum.TryParse(zdo.GetString(CategoryZdoKey, string.Empty), false, out CheckMyStuffCategory category) || !System.Enum.IsDefined(typeof(CheckMyStuffCategory), category))
            {
                return false;
            }

            string type = zdo.GetString(TaxonomyTypeZdoKey, string.Empty);
            ItemTaxonomyPath taxonomy = null;
            ItemTaxonomyPath loadedSelectionIdentity = null;
            string subcategory;
            // A non-empty taxonomy type marks a chest written by TryWriteSelections; otherwise
            // only the flat category and subcategory fields apply.
            if (!string.IsNullOrEmpty(type))
            {
                loadedSelectionIdentity = new ItemTaxonomyPath(
                    type,
                    zdo.GetString(TaxonomyCategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomySubcategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomySubsubcategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomyItemZdoKey, string.Empty));
                // The raw loaded path is kept apart from the normalized one because the merged
                // list below is matched against the raw form.
                taxonomy = ItemTaxonomy.NormalizeSelection(category, loadedSelectionIdentity);
                // Selections under the root taxonomy types take their main category from the stored taxonomy path.
                if (taxonomy.Type == "Misc" || taxonomy.Type == "Materials" || taxonomy.Type == "Equipment" || taxonomy.Type == "Ingredients" || taxonomy.Type == "Consumables" || taxonomy.Type == "Garden" || taxonomy.Type == "Trophies")
                {
                    category = ItemTaxonomy.GetMainCategory(taxonomy.Type, taxonomy.Category);
                }
                // Taxonomy chests report AllTypes whatever the flat subcategory field holds.
                subcategory = "AllTypes";
            }
            else
            {
                // A missing subcategory field defaults to AllTypes before it is normalized against
                // the category.
                subcategory = CheckMyStuffSubcategories.Normalize(
                    category,
                    zdo.GetString(SubcategoryZdoKey, "AllTypes"));
            }

            // Valuables folds into Misc: the rebuilt path starts with Misc and Valuables, and the
            // loaded path's category, subcategory and subsubcategory fill the next three parts,
            // each one level lower than where it was stored.
            if (category == CheckMyStuffCategory.Valuables)
            {
                category = CheckMyStuffCategory.Misc;
                taxonomy = ItemTaxonomy.NormalizeSelection(category, new ItemTaxonomyPath("Misc", "Valuables", loadedSelectionIdentity == null ? null : loadedSelectionIdentity.Category, loadedSelectionIdentity == null ? null : loadedSelectionIdentity.Subcategory, loadedSelectionIdentity == null ? null : loadedSelectionIdentity.Subsubcategory));
                subcategory = "AllTypes";
            }
            else if (taxonomy == null && category == CheckMyStuffCategory.Equipment && subcategory == "Ammo")
            {
                // The legacy Ammo subcategory remains readable, but writes use the native source hierarchy.
                // This covers chests that only carried the old flat-list subcategory metadata.
                category = CheckMyStuffCategory.Misc;
                taxonomy = new ItemTaxonomyPath("Misc", "Ammo", null, null, null);
                subcategory = "AllTypes";
            }

            // Merged chests carry the extra selections as a serialized list. Single-selection
            // chests leave the key empty.
            System.Collections.Generic.List<ItemTaxonomyPath> selections = new System.Collections.Generic.List<ItemTaxonomyPath>();
            // Entries are parsed raw here and normalized one by one only if the list is accepted.
            System.Collections.Generic.List<ItemTaxonomyPath> parsedSelections = ParseSelections(zdo.GetString(TaxonomyListZdoKey, string.Empty));
            // The list is used only when a primary path was loaded and the list's first key equals
            // that raw path's key, as TryWriteSelections writes it; otherwise the chest falls back
            // to its single primary selection.
            if (taxonomy != null && loadedSelectionIdentity != null && parsedSelections.Count > 0 && TaxonomyOrganization.Key(parsedSelections[0]) == TaxonomyOrganization.Key(loadedSelectionIdentity))
            {
                // Keys are compared after normalization, so two stored entries that normalize to
                // the same path count once.
                System.Collections.Generic.HashSet<string> seenSelections = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (ItemTaxonomyPath loaded in parsedSelections)
                {
                    ItemTaxonomyPath normalized = ItemTaxonomy.NormalizeSelection(category, loaded);
                    // Entries that normalize to nothing or to depth 0 are skipped instead of
                    // failing the whole read.
                    if (normalized == null || normalized.Depth == 0)
                    {
                        continue;
                    }

                    // A chest merges selections of one granularity; a stray mismatch would overfill the
                    // dot row, so drop it rather than trust saved world data.
                    if (selections.Count > 0 && normalized.Depth != selections[0].Depth)
                    {
                        continue;
                    }

                    if (seenSelections.Add(TaxonomyOrganization.Key(normalized)))
                    {
                        selections.Add(normalized);
                    }
                }
            }
            // With no accepted list, the normalized primary path is the only selection; flat
            // chests keep an empty list, which TrySetEnabled uses to choose its write path.
            if (selections.Count == 0 && taxonomy != null)
            {
                selections.Add(taxonomy);
            }
            // The enabled flag defaults to false when its key is absent.
            state = new ChestLabelState(category, subcategory, zdo.GetBool(EnabledZdoKey, false), selections);

            return true;
        }

        public static bool TryWrite(Container container, CheckMyStuffCategory category, bool enabled)
        {
            return TryWrite(container, category, "AllTypes", enabled);
        }

        public static bool TryWrite(Container container, CheckMyStuffCategory category, string subcategory, bool enabled)
        {
            // The subcategory must be valid for the given category; the chest itself is checked
            // last.
            if (!System.Enum.IsDefined(typeof(CheckMyStuffCategory), category) ||
                !CheckMyStuffSubcategories.IsValid(category, subcategory) ||
                !IsSupportedChest(container))
            {
                return false;
            }

            ZNetView view = GetView(container);
            // Writes need ZDO ownership, so a chest owned by another peer is claimed first and the
            // write fails if the claim has not taken effect.
            if (!EnsureOwnership(view))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            zdo.Set(CategoryZdoKey, category.ToString());
            zdo.Set(SubcategoryZdoKey, subcategory);
            zdo.Set(EnabledZdoKey, enabled);
            // Blanking every taxonomy field sends the next TryRead down the flat-subcategory
            // branch.
            ClearTaxonomy(zdo);
            return true;
        }

        public static bool TryWriteSelection(Container container, CheckMyStuffCategory category, ItemTaxonomyPath selection, bool enabled)
        {
            // A null selection fails outright instead of reaching the flat write that an empty
            // list triggers.
            return selection != null && TryWriteSelections(container, category, new[] { selection }, enabled);
        }

        public static bool IsCategoryRoot(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            if (path == null)
            {
                return false;
            }

            // All five levels must match the category's initial browse path ordinally, so a path
            // that matches only a prefix is not a root.
            ItemTaxonomyPath root = ItemTaxonomy.GetInitialBrowsePath(category);
            for (int level = 0; level < 5; level++)
            {
                if (!string.Equals(path.GetPart(level), root.GetPart(level), System.StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Store one or more native source-level taxonomy selections on a chest. Multiple selections
        /// must share a granularity (depth).</summary>
        public static bool TryWriteSelections(Container container, CheckMyStuffCategory category, System.Collections.Generic.IList<ItemTaxonomyPath> selections, bool enabled)
        {
            // No selections, or one equal to the category root, are stored as a flat AllTypes
            // label with the taxonomy cleared.
            if (selections == null || selections.Count == 0 || (selections.Count == 1 && IsCategoryRoot(category, selections[0])))
            {
                return TryWrite(container, category, "AllTypes", enabled);
            }
            ItemTaxonomyPath selection = selections[0];
            // Depth must lie between 1 and 5, the number of parts a path holds; the loop below
            // only checks the other entries for null and equal depth.
            if (!System.Enum.IsDefined(typeof(CheckMyStuffCategory), category) ||
                selection == null ||
                selection.Depth < 1 || selection.Depth > 5 ||
                !IsSupportedChest(container))
            {
                return false;
            }

            foreach (ItemTaxonomyPath path in selections)
            {
                // Equal granularity is required for one chest.
                if (path == null || path.Depth != selection.Depth)
                {
                    return false;
                }
            }

            ZNetView view = GetView(container);
            if (!EnsureOwnership(view))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            // The flat subcategory is reset to AllTypes, and selections[0] fills the primary
            // fields that TryRead compares with the list's first entry.
            zdo.Set(CategoryZdoKey, category.ToString());
            zdo.Set(SubcategoryZdoKey, "AllTypes");
            zdo.Set(TaxonomyTypeZdoKey, selection.Type);
            zdo.Set(TaxonomyCategoryZdoKey, selection.Category);
            zdo.Set(TaxonomySubcategoryZdoKey, selection.Subcategory);
            zdo.Set(TaxonomySubsubcategoryZdoKey, selection.Subsubcategory);
            zdo.Set(TaxonomyItemZdoKey, selection.Item);
            // Only merged chests carry a list; single-selection chests keep it empty.
            zdo.Set(TaxonomyListZdoKey, selections.Count > 1 ? SerializeSelections(selections) : string.Empty);
            zdo.Set(EnabledZdoKey, enabled);
            return true;
        }

        // 注释 压缩保存合并的选择列表，条目之间使用 \u001E 分隔。（zh-CN）
        // Comment Compact serialization of the merged selection list; entries separated by \u001E. (en-US)
        internal static string SerializeSelections(System.Collections.Generic.IList<ItemTaxonomyPath> selections)
        {
            // Keys keep list order, so the first key belongs to the primary path stored beside the
            // list.
            string[] keys = new string[selections.Count];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = TaxonomyOrganization.Key(selections[i]);
            }
            return string.Join("\u001E", keys);
        }

        internal static System.Collections.Generic.List<ItemTaxonomyPath> ParseSelections(string text)
        {
            System.Collections.Generic.List<ItemTaxonomyPath> list = new System.Collections.Generic.List<ItemTaxonomyPath>();
            if (string.IsNullOrEmpty(text))
            {
                return list;
            }
            foreach (string entry in text.Split('\u001E'))
            {
                string[] parts = entry.Split('\u001F');
                if (parts.Length < 1 || parts.Length > 5 || string.IsNullOrEmpty(parts[0]))
                {
                    continue;
                }
                list.Add(new ItemTaxonomyPath(parts[0],
                    parts.Length > 1 ? parts[1] : null,
                    parts.Length > 2 ? parts[2] : null,
                    parts.Length > 3 ? parts[3] : null,
                    parts.Length > 4 ? parts[4] : null));
            }
            return list;
        }

        public static bool TrySetEnabled(Container container, bool enabled)
        {
            // The whole label is rewritten with the new flag. Chests with selections go back
            // through TryWriteSelections, which reapplies the root check and depth rules to the
            // normalized selections; flat chests go through TryWrite.
            if (!TryRead(container, out ChestLabelState state))
            {
                return false;
            }

            return state.Selections.Count > 0
                ? TryWriteSelections(container, state.Category, state.Selections, enabled)
                : TryWrite(container, state.Category, state.Subcategory, enabled);
        }

        public static bool TrySetSubcategory(Container container, string subcategory)
        {
            // TryWrite clears every taxonomy field, so setting a subcategory turns a
            // selection-based chest into a flat one that keeps its category and enabled flag.
            if (!TryRead(container, out ChestLabelState state))
            {
                return false;
            }

            return TryWrite(container, state.Category, subcategory, state.Enabled);
        }

        public static bool TryClear(Container container)
        {
            // An empty category is written here, which TryRead rejects, so the chest reads as
            // unlabeled while its keys stay present.
            if (!IsSupportedChest(container))
            {
                return false;
            }

            ZNetView view = GetView(container);
            if (!EnsureOwnership(view))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            zdo.Set(CategoryZdoKey, string.Empty);
            zdo.Set(SubcategoryZdoKey, "AllTypes");
            zdo.Set(EnabledZdoKey, false);
            ClearTaxonomy(zdo);
            return true;
        }

        private static void ClearTaxonomy(ZDO zdo)
        {
            zdo.Set(TaxonomyTypeZdoKey, string.Empty);
            zdo.Set(TaxonomyCategoryZdoKey, string.Empty);
            zdo.Set(TaxonomySubcategoryZdoKey, string.Empty);
            zdo.Set(TaxonomySubsubcategoryZdoKey, string.Empty);
            zdo.Set(TaxonomyItemZdoKey, string.Empty);
            zdo.Set(TaxonomyListZdoKey, string.Empty);
        }

        /// <summary>
        /// Throws InvalidOperationException when CheckMyStuffCategory has a member count other than
        /// 8; only the count is checked, not names or values.
        /// </summary>
        public static void ValidateContract()
        {
            int categoryCount = System.Enum.GetValues(typeof(CheckMyStuffCategory)).Length;
            if (categoryCount != 8)
            {
                throw new System.InvalidOperationException("CheckMyStuff expected exactly 8 main categories.");
            }
        }

        /// <summary>
        /// IsOwner is checked again after ClaimOwnership, so the result says whether this peer owns
        /// the ZDO afterwards.
        /// </summary>
        private static bool EnsureOwnership(ZNetView view)
        {
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return false;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            return view.IsOwner();
        }

        private static ZNetView GetView(Container container)
        {
            if (container == null)
            {
                return null;
            }
            // When a root object override is set, the view and its ZDO come from that object
            // instead of the container's own GameObject.
            if (container.m_rootObjectOverride)
            {
                return container.m_rootObjectOverride.GetComponent<ZNetView>();
            }
            return container.GetComponent<ZNetView>();
        }
    }
}
