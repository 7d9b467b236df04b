/*
 * How an item's classification was reached: none, automatic, or manual.
 */
namespace CheckMyStuff.Classification;

public enum ClassificationStatus {
    Unclassified = 0,
    AutoDerived,
    ManualOverride
}
