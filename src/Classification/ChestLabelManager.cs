/*
 * Reads, writes and clears chest labels stored as string and bool values on the chest's networked
 * ZDO. TryRead turns the stored keys into a ChestLabelState and upgrades older single-path and
 * subcategory forms as it goes. Each public setter passes its change to Apply, which reads the
 * current label, edits it and writes it back only once this game owns the chest. Writes take one
 * of two forms: WriteLegacy stores a category and subcategory and blanks the taxonomy keys, while
 * WriteSelections stores the first selection in the single-path keys and, when there are several,
 * the whole list as one string.
 */
using System;
using System.Collections.Generic;
using Runeskald.Pure;
using Runeskald.Shared;

namespace CheckMyStuff.Classification
{
    public static class ChestLabelManager
    {
        /// <summary>
        /// These are the key names under which the label lives on the ZDO; any game reading the
        /// same chest must use the same strings.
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
        /// Only a player-built piece with a valid network view and ZDO can carry a label; every
        /// public entry point that touches a chest goes through this check.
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

        /// <summary>
        /// Returns false for unsupported chests as well as for chests with no label or an
        /// unreadable one.
        /// </summary>
        public static bool TryRead(Container container, out ChestLabelState state)
        {
            state = null;
            return IsSupportedChest(container) && TryRead(GetView(container).GetZDO(), out state);
        }

        private static bool TryRead(ZDO zdo, out ChestLabelState state)
        {
            state = null;
            if (zdo == null)
            {
                return false;
            }

            CheckMyStuffCategory category;
            // Enum.TryParse is case-sensitive here and also accepts numeric text, so IsDefined is
            // needed to reject text such as "42". An empty category, as Clear writes, reads as
            // unlabeled.
            if (!Enum.TryParse(zdo.GetString(CategoryZdoKey, string.Empty), false, out category)
                || !Enum.IsDefined(typeof(CheckMyStuffCategory), category))
            {
                return false;
            }

            string type = zdo.GetString(TaxonomyTypeZdoKey, string.Empty);
            ItemTaxonomyPath selection = null;
            ItemTaxonomyPath legacy = null;
            string subcategory;
            // A non-empty taxonomy type means the label was written by WriteSelections. The five
            // single-path keys are rebuilt into a path and normalized for the stored category.
            if (!string.IsNullOrEmpty(type))
            {
                legacy = new ItemTaxonomyPath(
                    type,
                    zdo.GetString(TaxonomyCategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomySubcategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomySubsubcategoryZdoKey, string.Empty),
                    zdo.GetString(TaxonomyItemZdoKey, string.Empty));
                selection = ItemTaxonomy.NormalizeSelection(category, legacy);
                // For these seven taxonomy types the main category comes from the path and
                // overrides the stored category string. In this form the subcategory key is
                // ignored.
                if (selection.Type == "Misc" || selection.Type == "Materials" || selection.Type == "Equipment"
                    || selection.Type == "Ingredients" || selection.Type == "Consumables"
                    || selection.Type == "Garden" || selection.Type == "Trophies")
                {
                    category = ItemTaxonomy.GetMainCategory(selection.Type, selection.Category);
                }
                subcategory = CheckMyStuffSubcategories.AllTypes;
            }
            else
            {
                // For a subcategory-only label, a missing or unknown value becomes AllTypes.
                subcategory = CheckMyStuffSubcategories.Normalize(
                    category, zdo.GetString(SubcategoryZdoKey, CheckMyStuffSubcategories.AllTypes));
            }

            if (category == CheckMyStuffCategory.Valuables)
            {
                category = CheckMyStuffCategory.Misc;
                selection = ItemTaxonomy.NormalizeSelection(
                    category,
                    new ItemTaxonomyPath(
                        "Misc", "Valuables",
                        legacy == null ? null : legacy.Category,
                        legacy == null ? null : legacy.Subcategory,
                        legacy == null ? null : legacy.Subsubcategory));
                subcategory = CheckMyStuffSubcategories.AllTypes;
            }
            else if (selection == null && category == CheckMyStuffCategory.Equipment
                                     && subcategory == CheckMyStuffSubcategories.Ammo)
            {
                // A subcategory-only Equipment/Ammo label is read as the Misc/Ammo path.
                category = CheckMyStuffCategory.Misc;
                selection = new ItemTaxonomyPath("Misc", "Ammo", null, null, null);
                subcategory = CheckMyStuffSubcategories.AllTypes;
            }

            List<ItemTaxonomyPath> copies = new List<ItemTaxonomyPath>();
            List<ItemTaxonomyPath> selections = ParseSelections(
                zdo.GetString(TaxonomyListZdoKey, string.Empty));
            // The list key is used only when its first entry has the same key as the single-path
            // keys, which WriteSelections fills from the first selection. A list that disagrees is
            // ignored, and the single path is used on its own.
            if (selection != null && legacy != null && selections.Count > 0
                && TaxonomyOrganization.Key(selections[0]) == TaxonomyOrganization.Key(legacy))
            {
                HashSet<string> seenSelections = new HashSet<string>(StringComparer.Ordinal);
                foreach (ItemTaxonomyPath item in selections)
                {
                    ItemTaxonomyPath copy = ItemTaxonomy.NormalizeSelection(category, item);
                    // Each entry is normalized against the final category. Entries of depth zero,
                    // entries whose depth differs from the first kept entry, and entries repeating
                    // an earlier key are dropped, so all selections share one depth.
                    if (copy != null && copy.Depth != 0 && (copies.Count == 0 || copy.Depth == copies[0].Depth)
                        && seenSelections.Add(TaxonomyOrganization.Key(copy)))
                    {
                        copies.Add(copy);
                    }
                }
            }
            // Falls back to the single path, so a one-path label or a rejected list still yields
            // one selection.
            if (copies.Count == 0 && selection != null)
            {
                copies.Add(selection);
            }

            // The enabled flag defaults to false when the key is absent.
            state = new ChestLabelState(
                category,
                subcategory,
                zdo.GetBool(EnabledZdoKey, false),
                copies);
            return true;
        }

        public static LabelWriteResult SetCategory(Container container, CheckMyStuffCategory category)
        {
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category))
            {
                return LabelWriteResult.Failed;
            }
            // Changing a chest's category is a fresh label: its subcategory and its ticked selections reset to
            // "All types".
            return Apply(container, delegate (ZDO zdo)
            {
                // A chest without a readable label starts out disabled; a labeled chest keeps its
                // enabled flag.
                ChestLabelState current;
                bool enabled = TryRead(zdo, out current) && current != null && current.Enabled;
                return WriteLegacy(zdo, category, CheckMyStuffSubcategories.AllTypes, enabled);
            });
        }

        public static LabelWriteResult SetAllTypes(Container container, CheckMyStuffCategory category)
        {
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category))
            {
                return LabelWriteResult.Failed;
            }
            // "All" tick: drop the ticked selections entirely (WriteLegacy clears the taxonomy path), so the chest
            // enlists as the whole category - every entry of it and any entry added to it later.
            return Apply(container, delegate (ZDO zdo)
            {
                ChestLabelState current;
                // Fails without writing when the chest has no label or its label is for a
                // different category.
                return TryRead(zdo, out current) && current != null && current.Category == category
                    ? WriteLegacy(zdo, current.Category, CheckMyStuffSubcategories.AllTypes, current.Enabled)
                    : false;
            });
        }

        public static LabelWriteResult ToggleSelection(
            Container container,
            CheckMyStuffCategory category,
            ItemTaxonomyPath path,
            bool tick)
        {
            // A depth outside 1 to 5 is refused before any ownership request is made.
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category)
                || path == null || path.Depth < 1 || path.Depth > 5)
            {
                return LabelWriteResult.Failed;
            }
            return Apply(container, delegate (ZDO zdo)
            {
                ChestLabelState current;
                if (!TryRead(zdo, out current) || current == null || current.Category != category)
                {
                    return false;
                }
                bool changed;
                List<ItemTaxonomyPath> selections = SetTick(current.Selections, path, tick, out changed);
                // If the tick is already in the asked state, nothing is written and the result is
                // still Written. A path whose depth differs from the ticked ones makes SetTick
                // return null, and the result is Failed.
                return selections != null && (!changed || WriteSelections(zdo, category, selections, current.Enabled));
            });
        }

        public static LabelWriteResult SelectOnly(
            Container container,
            CheckMyStuffCategory category,
            ItemTaxonomyPath selection)
        {
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category)
                || selection == null || selection.Depth < 1 || selection.Depth > 5)
            {
                return LabelWriteResult.Failed;
            }
            return Apply(container, delegate (ZDO zdo)
            {
                ChestLabelState current;
                // Replaces every selection with this one path. If that path is the category's
                // root, WriteSelections stores the label as AllTypes instead.
                return TryRead(zdo, out current) && current != null && current.Category == category
                    ? WriteSelections(zdo, category, new[] { selection }, current.Enabled)
                    : false;
            });
        }

        public static LabelWriteResult SetEnabled(Container container, bool enabled)
        {
            return Apply(container, delegate (ZDO zdo)
            {
                ChestLabelState current;
                if (!TryRead(zdo, out current) || current == null)
                {
                    return false;
                }
                // Rewrites the label in the form it already has, selections or subcategory, with
                // only the enabled flag changed. An unlabeled chest fails.
                return current.Selections.Count > 0
                    ? WriteSelections(zdo, current.Category, current.Selections, enabled)
                    : WriteLegacy(zdo, current.Category, current.Subcategory, enabled);
            });
        }

        // Turn a chest back into an unlabeled one.
        public static LabelWriteResult Clear(Container container)
        {
            return Apply(container, delegate (ZDO zdo)
            {
                // An empty category key makes TryRead report the chest as unlabeled afterwards.
                zdo.Set(CategoryZdoKey, string.Empty);
                zdo.Set(SubcategoryZdoKey, CheckMyStuffSubcategories.AllTypes);
                zdo.Set(EnabledZdoKey, false);
                ClearTaxonomy(zdo);
                return true;
            });
        }

        public static bool IsCategoryRoot(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            if (path == null)
            {
                return false;
            }
            // A path is the root when all five of its parts equal, ordinally, those of the
            // category's initial browse path. Ticking only the root therefore means the whole
            // category.
            ItemTaxonomyPath root = ItemTaxonomy.GetInitialBrowsePath(category);
            for (int part = 0; part < 5; part++)
            {
                if (!string.Equals(path.GetPart(part), root.GetPart(part), StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        internal static List<ItemTaxonomyPath> Toggle(
            IList<ItemTaxonomyPath> current,
            ItemTaxonomyPath path)
        {
            // Works on a new list with nulls removed. A path whose key is already present is
            // removed; otherwise it is appended, unless the list holds paths of another depth, in
            // which case the result is null. For example, with two depth-2 paths present, adding a
            // depth-3 path gives null, while adding a third depth-2 path gives three.
            List<ItemTaxonomyPath> copies = new List<ItemTaxonomyPath>();
            if (current != null)
            {
                foreach (ItemTaxonomyPath item in current)
                {
                    if (item != null)
                    {
                        copies.Add(item);
                    }
                }
            }
            string key = TaxonomyOrganization.Key(path);
            int index = copies.FindIndex(delegate (ItemTaxonomyPath p)
            {
                return TaxonomyOrganization.Key(p) == key;
            });
            if (index >= 0)
            {
                copies.RemoveAt(index);
                return copies;
            }
            if (copies.Count > 0 && copies[0].Depth != path.Depth)
            {
                return null;
            }
            copies.Add(path);
            return copies;
        }

        // Sets the tick to the asked state rather than flipping it, so a stale ask lands as a no-op.
        internal static List<ItemTaxonomyPath> SetTick(
            IList<ItemTaxonomyPath> current,
            ItemTaxonomyPath path,
            bool tick,
            out bool changed)
        {
            // changed stays false whenever the existing selections come back unaltered, so callers
            // can skip the write.
            changed = false;
            if (path == null)
            {
                return null;
            }
            string key = TaxonomyOrganization.Key(path);
            bool isTicked = false;
            List<ItemTaxonomyPath> copies = new List<ItemTaxonomyPath>();
            if (current != null)
            {
                foreach (ItemTaxonomyPath item in current)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    copies.Add(item);
                    if (TaxonomyOrganization.Key(item) == key)
                    {
                        isTicked = true;
                    }
                }
            }
            // If the path is already ticked and tick is true, the copy is returned as it is with
            // changed false. If the path is ticked and tick is false, Toggle removes it.
            if (isTicked == tick)
            {
                return copies;
            }
            List<ItemTaxonomyPath> toggled = Toggle(copies, path);
            changed = toggled != null;
            return toggled;
        }

        // The legacy (per-category subcategory) write. The ticked selections reset to nothing - the whole category.
        private static bool WriteLegacy(
            ZDO zdo,
            CheckMyStuffCategory category,
            string subcategory,
            bool enabled)
        {
            // A subcategory that is not among the category's options refuses the write, for
            // example Misc with "Weapons", and nothing is changed on the ZDO.
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category)
                || !CheckMyStuffSubcategories.IsValid(category, subcategory))
            {
                return false;
            }
            zdo.Set(CategoryZdoKey, category.ToString());
            zdo.Set(SubcategoryZdoKey, subcategory);
            zdo.Set(EnabledZdoKey, enabled);
            ClearTaxonomy(zdo);
            return true;
        }

        // The taxonomy write: the selections (1+, all of one depth) and the enabled state.
        private static bool WriteSelections(
            ZDO zdo,
            CheckMyStuffCategory category,
            IList<ItemTaxonomyPath> selections,
            bool enabled)
        {
            // An empty selection list - or a lone root path - is "All types" (the whole category).
            if (selections == null || selections.Count == 0
                || (selections.Count == 1 && IsCategoryRoot(category, selections[0])))
            {
                return WriteLegacy(zdo, category, CheckMyStuffSubcategories.AllTypes, enabled);
            }
            ItemTaxonomyPath first = selections[0];
            // Every selection must share the first one's depth of 1 to 5. A single mismatch
            // refuses the whole write before any key is set.
            if (!Enum.IsDefined(typeof(CheckMyStuffCategory), category)
                || first == null || first.Depth < 1 || first.Depth > 5)
            {
                return false;
            }
            foreach (ItemTaxonomyPath selection in selections)
            {
                if (selection == null || selection.Depth != first.Depth)
                {
                    return false;
                }
            }
            // The first selection goes into the single-path keys, and the list key is filled only
            // for two or more selections. This matches what TryRead expects when it compares the
            // list's first entry with those keys.
            zdo.Set(CategoryZdoKey, category.ToString());
            zdo.Set(SubcategoryZdoKey, CheckMyStuffSubcategories.AllTypes);
            zdo.Set(TaxonomyTypeZdoKey, first.Type);
            zdo.Set(TaxonomyCategoryZdoKey, first.Category);
            zdo.Set(TaxonomySubcategoryZdoKey, first.Subcategory);
            zdo.Set(TaxonomySubsubcategoryZdoKey, first.Subsubcategory);
            zdo.Set(TaxonomyItemZdoKey, first.Item);
            zdo.Set(TaxonomyListZdoKey, selections.Count > 1 ? SerializeSelections(selections) : string.Empty);
            zdo.Set(EnabledZdoKey, enabled);
            return true;
        }

        internal static string SerializeSelections(IList<ItemTaxonomyPath> selections)
        {
            string[] keys = new string[selections.Count];
            for (int index = 0; index < keys.Length; index++)
            {
                keys[index] = TaxonomyOrganization.Key(selections[index]);
            }
            return string.Join("\u001E", keys);
        }

        internal static List<ItemTaxonomyPath> ParseSelections(string text)
        {
            List<ItemTaxonomyPath> selections = new List<ItemTaxonomyPath>();
            // Empty or null text gives an empty list.
            if (string.IsNullOrEmpty(text))
            {
                return selections;
            }
            foreach (string encoded in text.Split(new[] { '\u001E' }))
            {
                string[] parts = encoded.Split(new[] { '\u001F' });
                if (parts.Length < 1 || parts.Length > 5
                    || string.IsNullOrEmpty(parts[0]))
                {
                    continue;
                }
                selections.Add(new ItemTaxonomyPath(
                    parts[0],
                    parts.Length > 1 ? parts[1] : null,
                    parts.Length > 2 ? parts[2] : null,
                    parts.Length > 3 ? parts[3] : null,
                    parts.Length > 4 ? parts[4] : null));
            }
            return selections;
        }

        /// <summary>
        /// Blanks every taxonomy key, including the list, so a later TryRead sees a
        /// subcategory-only label.
        /// </summary>
        private static void ClearTaxonomy(ZDO zdo)
        {
            zdo.Set(TaxonomyTypeZdoKey, string.Empty);
            zdo.Set(TaxonomyCategoryZdoKey, string.Empty);
            zdo.Set(TaxonomySubcategoryZdoKey, string.Empty);
            zdo.Set(TaxonomySubsubcategoryZdoKey, string.Empty);
            zdo.Set(TaxonomyItemZdoKey, string.Empty);
            zdo.Set(TaxonomyListZdoKey, string.Empty);
        }

        public static void ValidateContract()
        {
            Array categories = Enum.GetValues(typeof(CheckMyStuffCategory));
            // Throws unless the category enum has exactly eight values, the number of cases
            // GetOptions handles.
            if (categories.Length != 8)
            {
                throw new InvalidOperationException("CheckMyStuff expected exactly 8 main categories.");
            }
        }

        // Chests this game owns change at once; any other chest is asked for first, and a failure reported after
        // the request was left waiting is shown to the player.
        private static LabelWriteResult Apply(Container container, Func<ZDO, bool> change)
        {
            // Unsupported chests fail before any ownership request is made.
            if (!IsSupportedChest(container))
            {
                return LabelWriteResult.Failed;
            }
            ZNetView view = GetView(container);
            // When this game already owns the ZDO, the change runs at once and its bool decides
            // between Written and Failed.
            if (SharedObjects.IsMine(view))
            {
                return change(view.GetZDO()) ? LabelWriteResult.Written : LabelWriteResult.Failed;
            }

            // These locals are shared with the callbacks. answered tells whether either callback
            // ran before RequestOwnership returned. reported marks that Asked has already been
            // returned, so any later failure reaches the player as a warning instead of as a
            // return value.
            bool answered = false;
            bool written = false;
            bool reported = false;
            SharedObjects.RequestOwnership(
                view,
                delegate
                {
                    answered = true;
                    // Ownership and the ZDO are checked again when this runs. The change reads the
                    // label afresh, so it works on the state at hand-over, not the one seen when
                    // asking.
                    written = SharedObjects.IsMine(view) && view.GetZDO() != null && change(view.GetZDO());
                    if (!written && reported)
                    {
                        WarnNotChanged("the label changed on another game before the chest was handed over");
                    }
                },
                delegate (OwnershipResult result)
                {
                    // Any outcome passed to this callback counts as no write, and the result's
                    // text goes into the warning.
                    answered = true;
                    if (reported)
                    {
                        WarnNotChanged("the chest's owner answered " + result.ToString());
                    }
                },
                3f);
            // An answer that arrived during the call is reported through the return value, with no
            // warning.
            if (answered)
            {
                return written ? LabelWriteResult.Written : LabelWriteResult.Failed;
            }
            // Set just before returning, so only callbacks that run after this point give a
            // warning.
            reported = true;
            return LabelWriteResult.Asked;
        }

        /// <summary>
        /// Writes to the plugin log and shows a centre-screen message; each is skipped when the log
        /// or the local player is absent.
        /// </summary>
        private static void WarnNotChanged(string reason)
        {
            if (CheckMyStuffPlugin.Log != null)
            {
                CheckMyStuffPlugin.Log.LogWarning("Chest label not changed: " + reason + ".");
            }
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center, "Chest label not changed: " + reason + ".");
            }
        }

        private static ZNetView GetView(Container container)
        {
            if (container == null)
            {
                return null;
            }
            // Uses the network view on the root object override when one is set, otherwise the
            // container's own view; a null container gives null.
            return container.m_rootObjectOverride
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }
    }

}
