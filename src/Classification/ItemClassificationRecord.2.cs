using System.Collections.Generic;

namespace CheckMyStuff.Classification
{
    // 注释 描述归类结果：保存 CheckMyStuff 具名分类、原生分类和状态。（zh-CN）
    // Comment Records an inferred taxonomy result with both custom CheckMyStuff categories and native item types. (en-US)
    public sealed class ItemClassificationRecord
    {
        // 注释 归类身份：预制体名称与显示名称。（zh-CN）
        // Comment Classification identity: prefab name and display name. (en-US)
        public string Prefab { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        // 注释 原生类型、分类词汇：CheckMyStuff 的 8 个主要收纳分类为闭合词汇。（zh-CN）
        // Comment Native type and category vocabularies: CheckMyStuff's eight main storage categories form a closed vocabulary. (en-US)
        public string NativeItemType { get; set; }
        public CheckMyStuffCategory? MainCategory { get; set; }
        public string Subcategory { get; set; }
        public string TaxonomyType { get; set; }
        public string TaxonomyCategory { get; set; }
        public string TaxonomySubcategory { get; set; }
        public string TaxonomySubsubcategory { get; set; }
        public string TaxonomyItem { get; set; }

        // 注释 归类状态与证据。（zh-CN）
        // Comment Classification status and supporting evidence. (en-US)
        public ClassificationStatus ClassificationStatus { get; set; }
        public List<ItemEvidenceRecord> Evidence { get; } = new List<ItemEvidenceRecord>();

        // 注释 可选附加字段。（zh-CN）
        // Comment Optional extra facts / annotations. (en-US)
        public bool? IsQuestItem { get; set; }
        public int? TraderValue { get; set; }

        // 注释 自由文本备注字段。（zh-CN）
        // Comment Free-form notes. (en-US)
        public string Notes { get; set; } = string.Empty;
    }
}
