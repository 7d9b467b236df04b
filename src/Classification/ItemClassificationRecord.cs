using System.Collections.Generic;

namespace CheckMyStuff.Classification
{
    /// <summary>
    /// Collects what is known about one item prefab for classifying it: its names, an optional main
    /// category and subcategory, the five parts of a taxonomy path, supporting evidence, and a
    /// status with notes. Nullable members may stay unset, while the prefab, display name and notes
    /// default to empty strings.
    /// </summary>
    public sealed class ItemClassificationRecord
    {
        public string Prefab { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string NativeItemType { get; set; }

        public CheckMyStuffCategory? MainCategory { get; set; }

        public string Subcategory { get; set; }

        public string TaxonomyType { get; set; }
        public string TaxonomyCategory { get; set; }
        public string TaxonomySubcategory { get; set; }
        public string TaxonomySubsubcategory { get; set; }
        public string TaxonomyItem { get; set; }

        /// <summary>
        /// This list is read-only, so evidence is added to it rather than replaced.
        /// </summary>
        public List<ItemEvidenceRecord> Evidence { get; } = new List<ItemEvidenceRecord>();

        public bool? IsQuestItem { get; set; }
        public int? TraderValue { get; set; }

        public ClassificationStatus ClassificationStatus { get; set; }

        public string Notes { get; set; } = string.Empty;
    }

}
