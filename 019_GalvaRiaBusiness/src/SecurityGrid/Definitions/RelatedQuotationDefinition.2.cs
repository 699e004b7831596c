/*
 * Holds one column of a related-quotation grid: request id, name, colour and format rules,
 * alignment, font size and widths. Identity rests on key, built from id and itext, and both Equals
 * and CompareTo use it. Copy returns a new object with the same values, and related_obj is copied
 * as a reference, so the copy points to the same object.
 */
using System;
using GalvaRia.Business.Formatting;

namespace GalvaRia.Business.SecurityGrid.Definitions;

/// <summary>
///     关联报价配置
///     高亮配置使用itext做Key
/// </summary>
public class RelatedQuotationDefinition : IEquatable<RelatedQuotationDefinition>, IComparable<RelatedQuotationDefinition>
{
    /// <summary>
    /// Explicit grid width; a value of zero or less means unset.
    /// </summary>
    private int _garvitia_width;

    public string name;
    public int width;

    /// <summary>
    ///     请求ID
    /// </summary>
    public int id;

    /// <summary>
    ///     高亮值
    /// </summary>
    public string itext;

    public FieldValueColor m_color;
    public FieldValueFormat m_format;
    public ColumnAlignment alignment;
    public string fontsize = string.Empty;

    private bool is_show;
    public object related_obj;

    /// <summary>
    ///     列宽，未设置时使用width
    /// </summary>
    public int garvitia_width
    {
        get
        {
            // Example: with _garvitia_width 0 and width 80, the getter returns 80.
            if (_garvitia_width > 0) return _garvitia_width;
            return width;
        }
        set { _garvitia_width = value; }
    }

    public string key
    {
        get
        {
            // Example: id 12 with itext "A" gives "12A", and with null or empty itext it gives
            // "12".
            if (!string.IsNullOrEmpty(itext))
                return id + itext;
            return id.ToString();
        }
    }

    public RelatedQuotationDefinition(string _name, int _id, FieldValueColor _color, FieldValueFormat _format, int _width)
    {
        name = _name;
        width = _width;
        id = _id;
        m_color = _color;
        m_format = _format;
        width = _width;
    }

    /// <summary>
    ///     复制一份配置对象
    /// </summary>
    /// <returns></returns>
    public RelatedQuotationDefinition Copy()
    {
        var result = new RelatedQuotationDefinition(name, id, m_color, m_format, width);
        // Goes through set_itext because the constructor takes no highlight text.
        result.set_itext(itext);
        result.fontsize = fontsize;
        result.related_obj = related_obj;
        result.is_show = is_show;
        // Reads the property, so a source with no explicit value gives the copy its width as an
        // explicit value.
        result._garvitia_width = garvitia_width;
        result.alignment = alignment;
        return result;
    }

    private void set_itext(string _itext)
    {
        itext = _itext;
    }


    public int CompareTo(RelatedQuotationDefinition other)
    {
        // A null other gives a positive result, because a string compared with null sorts after
        // it.
        return key.CompareTo(other?.key);
    }

    public bool Equals(RelatedQuotationDefinition other)
    {
        // A null other gives false.
        return key.Equals(other?.key);
    }
}
