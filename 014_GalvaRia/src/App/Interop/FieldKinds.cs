/*
 * Names the field ids the decoders treat as time, date, settlement or date-pair values, and gives
 * one equality predicate per kind.
 */
namespace App.Interop;

/// <summary>
/// Field identifiers that carry date, time or settlement values.
/// </summary>
internal static class FieldKinds
{
    #region Fields and Constants

    internal const uint TimeFieldKind = 5u;
    internal const uint DateFieldKind = 1u;
    internal const uint SettlementFieldKind = 56u;
    internal const uint DatePairFieldKind = 199u;

    #endregion

    #region Internal Methods

    internal static bool IsTimeField(uint fieldId)
        => fieldId == TimeFieldKind;

    internal static bool IsDateField(uint fieldId)
        => fieldId == DateFieldKind;

    internal static bool IsSettlementField(uint fieldId)
        => fieldId == SettlementFieldKind;

    /// <summary>
    /// The table and raw decoders both use this to flag columns, and the raw decoder also uses it
    /// to type those columns as long.
    /// </summary>
    internal static bool IsDateOrPairField(uint fieldId)
        => fieldId == DateFieldKind || fieldId == DatePairFieldKind;

    #endregion
}
