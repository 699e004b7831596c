/*
 * Maps field IDs to FieldCell slots for one security, creating a slot on the first write and
 * reusing it afterwards so later writes overwrite it in place.
 */
using GalvaRia.QuoteCore.Protocols;

namespace App.QuoteAdapters;

/// <summary>单证券内的字段键值存储。
/// <para>值布局约定见 <see cref="FieldCell"/>：Kind 为真；double 走 <c>Bits</c>（位拷贝）；
/// int 走 <c>Bits</c>；string/自定义 走 <c>ObjectValue</c>。</para>
/// </summary>
internal sealed class QuoteRow
{
    /// <summary>
    /// Keyed by FieldID alone, so two QuoteField objects with the same ID read and write the same
    /// cell.
    /// </summary>
    private readonly Dictionary<uint, FieldCell> fieldSlotByFieldID = new();

    /// <summary>字段数量。</summary>
    public int Count => fieldSlotByFieldID.Count;

    private FieldCell GetOrCreate(uint fieldID)
    {
        if (!fieldSlotByFieldID.TryGetValue(fieldID, out var slot))
        {
            slot = new FieldCell();
            fieldSlotByFieldID[fieldID] = slot;
        }
        return slot;
    }

    public void SetValue(GalvaRia.Model.QuoteField field, double value) => GetOrCreate(field.FieldID).SetDouble(value);

    public void SetValue(GalvaRia.Model.QuoteField field, int value) => GetOrCreate(field.FieldID).SetInt(value);

    public void SetValue(GalvaRia.Model.QuoteField field, string? value) => GetOrCreate(field.FieldID).SetString(value);

    public void SetValue(GalvaRia.Model.QuoteField field) => GetOrCreate(field.FieldID).SetEmpty();

    /// <summary>
    /// Routes through AssignObject, so null or DBNull empties the field and unrecognised types are
    /// kept as Other.
    /// </summary>
    public void SetValue(GalvaRia.Model.QuoteField field, object? value) => GetOrCreate(field.FieldID).AssignObject(value);

    public bool TryGetValue(GalvaRia.Model.QuoteField field, out object? value)
    {
        if (fieldSlotByFieldID.TryGetValue(field.FieldID, out var slot))
        {
            // An existing cell counts as found even when emptied; value is then DBNull.Value.
            value = slot.GetObject();
            return true;
        }
        value = null;
        return false;
    }

    public bool TryGetDouble(GalvaRia.Model.QuoteField field, out double value)
    {
        if (fieldSlotByFieldID.TryGetValue(field.FieldID, out var slot))
            return slot.TryGetDouble(out value);
        value = double.NaN;
        return false;
    }
}
