/*
 * Holds one piece of evidence: its kind, plus source and detail strings that default to empty.
 */
namespace CheckMyStuff.Classification
{
    public sealed class ItemEvidenceRecord
    {
        public EvidenceKind Kind { get; set; }
        public string Source { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }
}
