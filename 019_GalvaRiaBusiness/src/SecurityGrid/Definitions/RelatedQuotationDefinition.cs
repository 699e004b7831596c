/*
 * Describes one column of a related-quotation grid: its name, numeric id, width, color and format
 * rules, alignment and an optional text suffix. Equality and ordering compare only key. Two
 * definitions with the same id and suffix therefore count as equal even when their widths or
 * colors differ.
 */
using System;

namespace GalvaRia.Business.SecurityGrid.Definitions;

/// <summary>
/// Related quotation column definition.
/// </summary>
public class RelatedQuotationDefinition : IEquatable<RelatedQuotationDefinition>, IComparable<RelatedQuotationDefinition>
{
    private int _garvitia_width; //每股概况的列宽
    public string name; //列名称
    public int width;// 列宽
    public int id;//列ID
    public string itext;
    public Business.Formatting.FieldValueColor m_color;//颜色
    public Business.Formatting.FieldValueFormat m_format;//格式

    public ColumnAlignment alignment;

    /// <summary>
    /// For example, id 12 with itext "A" gives "12A", while a null or empty itext gives "12".
    /// </summary>
    public string key => !string.IsNullOrEmpty(itext) ? id.ToString() + itext : id.ToString();

    public string fontsize = string.Empty;//字体大小

    private bool is_show;

    public object related_obj;

    public int garvitia_width
    {
        get
        {
            // A value of zero or less means no override is set, so the general column width is
            // returned instead.
            if (_garvitia_width > 0)
                return _garvitia_width;
            else
                return width;
        }
        set { _garvitia_width = value; }
    }

    public RelatedQuotationDefinition(string _name, int _id, Business.Formatting.FieldValueColor _color,
        Business.Formatting.FieldValueFormat _format, int _width)
    {
        name = _name;
        width = _width;
        id = _id;
        m_color = _color;
        m_format = _format;
        width = _width;
    }

    public RelatedQuotationDefinition Copy()
    {
        var copy = new RelatedQuotationDefinition(this.name,this.id, this.m_color, this.m_format, this.width);
        copy.set_itext(this.itext);
        copy.fontsize = this.fontsize;
        copy.related_obj = this.related_obj;
        copy.is_show = this.is_show;
        // The effective width is copied through the getter. An unset override therefore becomes an
        // explicit override equal to width in the copy.
        copy._garvitia_width = this.garvitia_width;
        copy.alignment = this.alignment;
        return copy;
    }

    private void set_itext(string _itext)
    {
        itext = _itext;
    }

    public int CompareTo(RelatedQuotationDefinition other)
    {
        // Uses culture-sensitive string comparison on the keys. A null other yields a positive
        // result, because any string compares greater than null.
        return this.key.CompareTo(other?.key);
    }

    public bool Equals(RelatedQuotationDefinition other)
    {
        // key is never null, so a null other simply returns false.
        return this.key.Equals(other?.key);
    }
}
