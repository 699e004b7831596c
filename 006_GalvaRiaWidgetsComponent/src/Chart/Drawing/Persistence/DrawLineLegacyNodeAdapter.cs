/*
 * Converts chart drawing lines between three forms: a DrawLine XML element, the flat string-based
 * DrawLineItem, and the runtime DrawingItem with typed style and anchors. Import runs
 * ImportLineXmlData, then FromLegacyNode, then ToDrawingItem. Export runs ToLineItem, then
 * ToLegacyNode, then serialization. On the way through, numeric ExtLine and ArrowType codes are
 * recoded as "0"/"1" flags in DrawingItem.ExtraAttributes, and CustomConfig children become
 * multi-line settings. Attributes and children the adapter does not interpret are stripped into a
 * payload held in a weak table keyed on the DrawingItem, so they can be written back and compared.
 * Most missing values fall back to defaults, but an unsupported LineType, a LineType that
 * disagrees with ToolType, or an incomplete graffiti path throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using System.Xml.Linq;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// All members are static. The only state shared between calls is LegacyNodePayloads, which links a
/// runtime DrawingItem to the unknown remainder of the node it was loaded from.
/// </summary>
internal static class DrawLineLegacyNodeAdapter
{
    /// <summary>
    /// Names of the root and child elements. ToLegacyNode only reuses a carried node whose root has
    /// DrawLineElementName, and ImportLineXmlData rejects any other root name.
    /// </summary>
    private const string DrawLineElementName = "DrawLine";
    private const string BasePointElementName = "BasePoint";
    private const string KeyPointElementName = "KeyPoint";
    private const string CustomConfigElementName = "CustomConfig";

    /// <summary>
    /// The text keys live in DrawLineItem.ExtraAttributes and feed DrawingStyle. The Custom* keys
    /// name CustomConfig attributes. CustomBrushKey and CustomOpacityKey also serve as the line's
    /// own BKColor and BKOpacity attribute names.
    /// </summary>
    private const string TextFontFamilyNameKey = "WordName";
    private const string TextFontBrushKey = "WordClr";
    private const string TextFontSizeKey = "WordSize";
    private const string TextContentKey = "TextContent";
    private const string TextBoldKey = "IsBold";
    private const string TextUnderlineKey = "IsUnderline";
    private const string TextBorderVisibleKey = "BorderShow";
    private const string TextMaxLengthKey = "TextMaxLength";
    private const string CustomIndexKey = "Index";
    private const string CustomCheckedKey = "IsChecked";
    private const string CustomScaleKey = "Scale";
    private const string CustomBrushKey = "BKColor";
    private const string CustomOpacityKey = "BKOpacity";
    private const string CustomPriceKey = "Price";
    private const string CustomContentKey = "Content";

    /// <summary>
    /// Flags persist as "1" for true and "0" for false. IsTrue accepts only the exact string "1",
    /// so a value such as "true" reads as false.
    /// </summary>
    private const string FalseValue = "0";
    private const string TrueValue = "1";
    /// <summary>
    /// Codes written to ExtLine by EncodeExtendLine. NoArrowValue holds the string "4", which
    /// EncodeExtendLine also emits for a single-ended extension and which DecodeArrowType reads as
    /// no arrows.
    /// </summary>
    private const string NoLineExtensionValue = "32";
    private const string BothLineExtensionsValue = "12";
    private const string WholeLineExtensionValue = "16";
    private const string NoArrowValue = "4";

    /// <summary>
    /// Node is a copy of the element with every known attribute and every BasePoint, KeyPoint and
    /// CustomConfig child removed. UnknownPayloadSignature is that copy serialized without
    /// formatting, and equality checks use it.
    /// </summary>
    private sealed record LegacyNodePayload(XElement Node, string UnknownPayloadSignature);

    /// <summary>
    /// Entries are keyed on DrawingItem instance identity and do not keep their key alive, so a
    /// payload goes away with its item. ConditionalWeakTable.Add throws when the key is already
    /// present, which is why every Add is preceded by Remove.
    /// </summary>
    private static readonly ConditionalWeakTable<DrawingItem, LegacyNodePayload> LegacyNodePayloads = new();

    /// <summary>
    /// These attributes map onto typed DrawLineItem properties. FromLegacyNode keeps them out of
    /// ExtraAttributes, and BuildUnknownPayload strips them from the payload.
    /// </summary>
    private static readonly string[] CoreAttributeNames =
    {
        "ID",
        "LineType",
        "LineName",
        "IsCrossPeriod",
        "SourcePeriodID",
        "PeriodID",
        "Width",
        "IsLocked",
        "LineColor",
        "LineOpacity",
        "DWStyle",
        "BKShow",
        "BKColor",
        "BKOpacity",
        "Show",
        "ExtLine",
        "ArrowType"
    };

    /// <summary>
    /// Runtime bookkeeping keys. ToLegacyNode removes them from the carried node,
    /// AddPreservedExtraAttributes never writes them onto points or configs, and ToDrawingItemCore
    /// skips the last three when copying extras.
    /// </summary>
    private static readonly string[] RuntimeOnlyAttributeNames =
    {
        "_id",
        "_lineType",
        "_lineColor",
        "_backgroundColor",
        "SubChartIndex",
        "__DrawingIndicatorId",
        "__DrawingIndicatorKey"
    };

    /// <summary>
    /// The only ExtraAttributes keys that CopyExtraAttributes and AddExtraAttributes pass through.
    /// Any other captured attribute reaches the output only if it is already on the carried
    /// LegacyNode.
    /// </summary>
    private static readonly string[] LegacyExtraAttributeNames =
    {
        "WordName",
        "WordClr",
        "WordSize",
        "TextContent",
        "IsBold",
        "IsUnderline",
        "BorderShow",
        "TextMaxLength",
        "FuQuan",
        "MarkShow",
        "ShowPriceDiff",
        "ShowPercent",
        "ShowBars",
        "IsExtendLeftLine",
        "IsExtendRightLine",
        "IsExtendUpLine",
        "IsExtendDownLine",
        "IsPercentMode",
        "GraffitiPath",
        "XUintW",
        "YUnitH",
        "IsFlip"
    };

    /// <summary>
    /// Reads one element into a DrawLineItem without checking the root name. Missing attributes
    /// take the defaults shown: no LineColor gives "Brush.Yellow6" and no BKOpacity gives "0.15". A
    /// missing ID gives "-1", which later parses as cloud id -1.
    /// </summary>
    public static DrawLineItem FromLegacyNode(XElement element)
    {
        var rawLineType = (string?)element.Attribute("LineType");
        if (string.IsNullOrWhiteSpace(rawLineType))
        {
            throw new InvalidDataException("DrawLine LineType is required.");
        }

        // LineType must be an integer that names a defined, cloud-supported tool type. It is
        // rewritten from the parsed value, so "07" is stored as "7", which is the form
        // ToLegacyNode's ordinal consistency check expects.
        var toolType = ParsePersistentToolType(rawLineType);
        var lineType = ((int)toolType).ToString(CultureInfo.InvariantCulture);
        // LegacyNode keeps a full copy of the source element. A later ToLegacyNode on this item
        // therefore writes back every original attribute it does not overwrite, and every child
        // other than points and configs.
        var item = new DrawLineItem
        {
            LegacyNode = new XElement(element),
            Id = GetAttribute(element, "ID", "-1"),
            LineType = lineType,
            ToolType = toolType,
            LineName = GetAttribute(element, "LineName", string.Empty),
            IsCrossPeriod = GetAttribute(element, "IsCrossPeriod", FalseValue),
            SourcePeriodID = GetAttribute(element, "SourcePeriodID", string.Empty),
            PeriodID = GetAttribute(element, "PeriodID", string.Empty),
            Width = GetAttribute(element, "Width", TrueValue),
            IsLocked = IsTrue(GetAttribute(element, "IsLocked", FalseValue)),
            LineColor = GetAttribute(element, "LineColor", "Brush.Yellow6"),
            LineOpacity = GetAttribute(element, "LineOpacity", TrueValue),
            DWStyle = GetAttribute(element, "DWStyle", FalseValue),
            BKShow = GetAttribute(element, "BKShow", FalseValue),
            BKColor = GetAttribute(element, CustomBrushKey, "Brush.Yellow6"),
            BKOpacity = GetAttribute(element, CustomOpacityKey, "0.15"),
            Show = GetAttribute(element, "Show", FalseValue),
            ExtLine = GetAttribute(element, "ExtLine", FalseValue),
            ArrowType = GetAttribute(element, "ArrowType", string.Empty)
        };

        // Every attribute outside CoreAttributeNames lands in ExtraAttributes, runtime-only names
        // included. This must run before the graffiti check, which inspects these extras.
        CaptureExtraAttributes(element, item.ExtraAttributes, CoreAttributeNames);

        // Graffiti nodes are rejected at read time unless GraffitiPathProtocolCodec finds all of
        // its required attributes among the extras.
        if (toolType == DrawingToolType.Graffiti &&
            !GraffitiPathProtocolCodec.HasRequiredProtocolAttributes(item.ExtraAttributes))
        {
            throw new InvalidDataException("Graffiti DrawLine requires the complete Windows path protocol.");
        }

        // Only the first BasePoint child is read. KeyPoint and CustomConfig children keep document
        // order, which later matters for extension direction and for equality comparison.
        item.BasePoint = element.Element(BasePointElementName) is { } basePoint
            ? ParsePoint(basePoint)
            : null;

        foreach (var keyPoint in element.Elements(KeyPointElementName))
        {
            item.KeyPoints.Add(ParsePoint(keyPoint));
        }

        foreach (var config in element.Elements(CustomConfigElementName))
        {
            item.CustomConfigs.Add(ParseCustomConfig(config));
        }

        return item;
    }

    /// <summary>
    /// Builds the element for a DrawLineItem. Starting from a copy of the carried LegacyNode keeps
    /// unrecognised attributes and children in place. Core attributes are then overwritten,
    /// runtime-only ones removed, and points and configs rebuilt.
    /// </summary>
    public static XElement ToLegacyNode(DrawLineItem item)
    {
        var element = item.LegacyNode is { } node && node.Name.LocalName == DrawLineElementName
            ? new XElement(node)
            : new XElement(DrawLineElementName);

        RemoveAttributes(element, RuntimeOnlyAttributeNames);

        // Throws for an unsupported tool type. It also throws when LineType differs from ToolType
        // under ordinal comparison, for example ToolType value 7 with LineType "07".
        var persistentLineType = GetPersistentLineType(item.ToolType);
        if (!string.Equals(item.LineType, persistentLineType, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"DrawLine LineType '{item.LineType}' does not match ToolType '{persistentLineType}'.");
        }

        // SetAttribute writes an empty value for null. SetOptionalAttribute drops the attribute
        // when the value is null or empty, so SourcePeriodID, PeriodID and ArrowType vanish
        // instead of persisting as "".
        SetAttribute(element, "LineType", persistentLineType);
        SetAttribute(element, "ID", item.Id);
        SetAttribute(element, "LineName", item.LineName);
        SetAttribute(element, "IsCrossPeriod", item.IsCrossPeriod);
        SetOptionalAttribute(element, "SourcePeriodID", item.SourcePeriodID);
        SetOptionalAttribute(element, "PeriodID", item.PeriodID);
        SetAttribute(element, "Width", item.Width);
        SetAttribute(element, "IsLocked", item.IsLocked ? TrueValue : FalseValue);
        // Colors become cloud keys only at write time. The line uses index 0. The background uses
        // index 1, and ToCloudBackgroundBrushKey turns the runtime surface brush into
        // "Brush.Gray1".
        SetAttribute(element, "LineColor", ToCloudBrushKey(item.LineColor, 0));
        SetAttribute(element, "LineOpacity", item.LineOpacity);
        SetAttribute(element, "DWStyle", item.DWStyle);
        SetAttribute(element, "BKShow", item.BKShow);
        SetAttribute(element, CustomBrushKey, ToCloudBackgroundBrushKey(item.BKColor, 1));
        SetAttribute(element, CustomOpacityKey, item.BKOpacity);
        SetAttribute(element, "Show", item.Show);
        SetAttribute(element, "ExtLine", item.ExtLine);
        SetOptionalAttribute(element, "ArrowType", item.ArrowType);
        // FuQuan is removed before AddExtraAttributes runs. It therefore survives only when the
        // item's own ExtraAttributes still carry it, not merely because the carried node had it.
        element.Attribute("FuQuan")?.Remove();
        AddExtraAttributes(element, item.ExtraAttributes);

        // Old point and config children are removed and re-added in a fixed order: CustomConfig,
        // then BasePoint, then KeyPoint. They are appended after any other children kept from the
        // carried node.
        element.Elements(BasePointElementName).Remove();
        element.Elements(KeyPointElementName).Remove();
        element.Elements(CustomConfigElementName).Remove();

        foreach (var config in item.CustomConfigs)
        {
            element.Add(BuildCustomConfig(config));
        }

        if (item.BasePoint is not null)
        {
            element.Add(BuildPoint(BasePointElementName, item.BasePoint));
        }

        foreach (var point in item.KeyPoints)
        {
            element.Add(BuildPoint(KeyPointElementName, point));
        }

        return element;
    }

    /// <summary>
    /// Public conversion to runtime form. The id is derived from the cloud id or kept as is, and a
    /// graffiti item must carry a decodable path.
    /// </summary>
    public static DrawingItem ToDrawingItem(DrawLineItem src)
    {
        return ToDrawingItemCore(src, null, allowStyleOnlyGraffiti: false);
    }

    /// <summary>
    /// A nonblank runtimeId takes precedence over any cloud-derived id. An empty or whitespace
    /// runtimeId is ignored.
    /// </summary>
    internal static DrawingItem ToDrawingItem(DrawLineItem src, string runtimeId)
    {
        return ToDrawingItemCore(src, runtimeId, allowStyleOnlyGraffiti: false);
    }

    /// <summary>
    /// Lets a graffiti node with no key points and no path attributes load as a pure style item.
    /// Such an item is not marked pending for anchor mapping.
    /// </summary>
    internal static DrawingItem ToDrawingStyleItem(DrawLineItem src)
    {
        return ToDrawingItemCore(src, null, allowStyleOnlyGraffiti: true);
    }

    /// <summary>
    /// Builds the runtime item in a fixed order. First come typed fields and style, then
    /// bookkeeping extras, the unknown payload and the copied extras. Next the extension, arrow and
    /// multi-line syncs read those extras. Anchors and graffiti decoding come last.
    /// </summary>
    private static DrawingItem ToDrawingItemCore(DrawLineItem src, string? runtimeId, bool allowStyleOnlyGraffiti)
    {
        // Example: src.Id "12345" with no runtimeId gives CloudLineId 12345 and an Id from
        // CreateCloudBackedLocalId. src.Id "abc" gives CloudLineId null and Id "abc".
        var hasCloudId = long.TryParse(src.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cloudLineId);
        // ExtendLine starts false and is set by SyncLineProtocolFromLegacy. For text-like tools,
        // LineName comes from the TextContent extra and the LineName attribute is ignored.
        var item = new DrawingItem
        {
            Id = !string.IsNullOrWhiteSpace(runtimeId)
                ? runtimeId!
                : hasCloudId
                    ? DrawLineCloudProtocol.CreateCloudBackedLocalId(cloudLineId)
                    : src.Id,
            CloudLineId = hasCloudId ? cloudLineId : null,
            ToolType = src.ToolType,
            LineName = IsTextLike(src.ToolType)
                ? TryGetString(src.ExtraAttributes, TextContentKey) ?? string.Empty
                : src.LineName,
            IsCrossPeriod = IsTrue(src.IsCrossPeriod),
            SourcePeriod = src.SourcePeriodID,
            Period = src.PeriodID,
            ExtendLine = false,
            IsLocked = src.IsLocked,
            IsVisible = IsTrue(src.Show),
            Style = ParseStyle(src)
        };

        // The originals are stored so ToLineItemCore can fall back to the loaded id. Extras copied
        // below overwrite any key with the same name.
        item.ExtraAttributes["_id"] = src.Id;
        item.ExtraAttributes["_lineType"] = src.LineType;
        item.ExtraAttributes["_lineColor"] = src.LineColor;
        item.ExtraAttributes["_backgroundColor"] = src.BKColor;
        // Only the unknown remainder of the node is kept, and only when that remainder is
        // non-empty.
        if (src.LegacyNode is not null)
        {
            AttachLegacyNode(item, src.LegacyNode);
        }
        foreach (var pair in src.ExtraAttributes)
        {
            // These keys are skipped here even though FromLegacyNode captured them as extras.
            if (pair.Key is "SubChartIndex" or "__DrawingIndicatorId" or "__DrawingIndicatorKey")
            {
                continue;
            }

            item.ExtraAttributes[pair.Key] = pair.Value;
        }
        // Must follow the extras copy. The multi-line sync reads IsPercentMode and MarkShow from
        // item.ExtraAttributes, and the line sync overwrites any copied IsExtend* and IsArrow*
        // keys.
        SyncLineProtocolFromLegacy(item, src);
        SyncExtraConfigFromLegacy(item, src);

        if (src.BasePoint is not null)
        {
            item.BasePoint = ToAnchor(src.BasePoint);
        }

        foreach (var point in src.KeyPoints)
        {
            item.KeyPoints.Add(ToAnchor(point));
        }

        // All four conditions are required. A graffiti item with key points or with path
        // attributes is decoded as a full path instead.
        var supportsStyleOnlyGraffiti = item.ToolType == DrawingToolType.Graffiti &&
                                        allowStyleOnlyGraffiti &&
                                        src.KeyPoints.Count == 0 &&
                                        !GraffitiPathProtocolCodec.HasRequiredProtocolAttributes(item.ExtraAttributes);
        // The decoded path replaces the stored key points entirely. A decode failure throws rather
        // than leaving the raw points in place.
        if (item.ToolType == DrawingToolType.Graffiti && !supportsStyleOnlyGraffiti)
        {
            if (!GraffitiPathProtocolCodec.TryDecode(item.ExtraAttributes, item.KeyPoints, out var graffitiPath))
            {
                throw new InvalidDataException("Graffiti DrawLine contains an invalid Windows path protocol.");
            }

            item.KeyPoints.Clear();
            item.KeyPoints.AddRange(graffitiPath);
        }
        // Every item that is not style-only, graffiti or not, is marked pending. This later makes
        // ToLineItemCore write protocol distances unchanged.
        if (!supportsStyleOnlyGraffiti)
        {
            DrawingProtocolAnchorMapper.MarkPending(item);
        }

        return item;
    }

    /// <summary>
    /// Export entry point. It first normalizes the item through DrawingLegacyAnchorRules, then
    /// builds the record with the stored unknown payload as LegacyNode.
    /// </summary>
    public static DrawLineItem ToLineItem(DrawingItem src)
    {
        DrawingLegacyAnchorRules.Normalize(src);
        return ToLineItemCore(src, includeLegacyNode: true);
    }

    /// <summary>
    /// The same conversion without normalization. HasSamePersistentSemantics calls it with
    /// includeLegacyNode false.
    /// </summary>
    internal static DrawLineItem ToLineItemSnapshot(DrawingItem src, bool includeLegacyNode = true)
    {
        return ToLineItemCore(src, includeLegacyNode);
    }

    private static DrawLineItem ToLineItemCore(DrawingItem src, bool includeLegacyNode)
    {
        // Throws InvalidDataException for a tool type the cloud protocol does not support, before
        // anything else is built.
        var lineType = GetLegacyLineType(src);
        // Id preference is the numeric CloudLineId, then the "_id" kept at load, then the runtime
        // Id. LegacyNode here is the stripped payload, not the full original node.
        var item = new DrawLineItem
        {
            LegacyNode = includeLegacyNode ? TryGetLegacyNode(src) : null,
            Id = src.CloudLineId?.ToString(CultureInfo.InvariantCulture)
                ?? (src.ExtraAttributes.TryGetValue("_id", out var originalCloudId) ? originalCloudId : src.Id),
            LineType = lineType,
            ToolType = src.ToolType,
            LineName = ResolveProtocolLineName(src),
            IsCrossPeriod = src.IsCrossPeriod ? TrueValue : FalseValue,
            SourcePeriodID = src.SourcePeriod ?? string.Empty,
            PeriodID = src.Period ?? string.Empty,
            ExtLine = EncodeExtendLine(src),
            IsLocked = src.IsLocked,
            Show = src.IsVisible ? TrueValue : FalseValue,
            LineColor = ToCloudBrushKey(ResolveLegacyLineColor(src), 0),
            LineOpacity = ResolveLegacyLineOpacity(src).ToString(CultureInfo.InvariantCulture),
            Width = ResolveLegacyLineWidth(src).ToString(CultureInfo.InvariantCulture),
            DWStyle = ((int)ResolveLegacyDashStyle(src)).ToString(CultureInfo.InvariantCulture),
            BKShow = src.Style.BackgroundEnabled ? TrueValue : FalseValue,
            BKColor = ToCloudBackgroundBrushKey(src.Style.BackgroundColor, 1),
            BKOpacity = src.Style.BackgroundOpacity.ToString(CultureInfo.InvariantCulture),
            ArrowType = EncodeArrowType(src)
        };

        // Order matters. Filtered extras are copied first, then the text style keys,
        // IsPercentMode, MarkShow and custom configs overwrite or add. The graffiti check then
        // reads path attributes copied in the first step.
        CopyExtraAttributes(src, item);
        SyncStyleToLegacyAttributes(src, item);
        SyncMultiLineToLegacy(src, item);
        var graffitiPathSynced = SyncGraffitiPathToLegacy(src, item);

        // A cross-period item without a base point writes none, and its key-point distances are
        // then relative to 0.
        var basePoint = src.BasePoint;
        if (basePoint is null && !src.IsCrossPeriod)
        {
            // Use the first protocol anchor as the base point.
            basePoint = src.KeyPoints.Count > 0 ? CloneAsRuntimeBasePoint(src.KeyPoints[0]) : new DrawingAnchor();
        }
        // Key-point distances are written relative to the base point, so a base distance of 120
        // with key points at 120 and 135 gives "0" and "15". A pending item instead writes each
        // anchor's ProtocolDistance, or Distance when that is null, unchanged.
        var baseDistance = basePoint?.Distance ?? 0;
        var preserveProtocolDistance = DrawingProtocolAnchorMapper.IsPending(src);

        // The base point is written with includePrice false, giving empty Distance and YData.
        // BuildPoint emits only XTime and OpenPrice for a BasePoint in any case.
        if (basePoint is not null)
        {
            item.BasePoint = ToPointData(basePoint, includePrice: false, baseDistance, preserveProtocolDistance);
        }

        // For a synced graffiti path only the first and last anchors are written. The full path
        // travels in the GraffitiPath attributes.
        if (graffitiPathSynced)
        {
            item.KeyPoints.Add(ToPointData(src.KeyPoints[0], includePrice: true, baseDistance, preserveProtocolDistance));
            item.KeyPoints.Add(ToPointData(src.KeyPoints[^1], includePrice: true, baseDistance, preserveProtocolDistance));
        }
        else
        {
            foreach (var point in src.KeyPoints)
            {
                item.KeyPoints.Add(ToPointData(point, includePrice: true, baseDistance, preserveProtocolDistance));
            }
        }

        return item;
    }

    /// <summary>
    /// Compares two runtime items by what would be persisted. Both become unnormalized snapshots
    /// compared field by field, and their unknown payload signatures must also match; both are
    /// empty when neither item has a payload. Either conversion can throw for an unsupported or
    /// unprepared item.
    /// </summary>
    internal static bool HasSamePersistentSemantics(DrawingItem left, DrawingItem right)
    {
        var leftLegacy = ToLineItemSnapshot(left, includeLegacyNode: false);
        var rightLegacy = ToLineItemSnapshot(right, includeLegacyNode: false);
        return string.Equals(GetUnknownPayloadSignature(left), GetUnknownPayloadSignature(right), StringComparison.Ordinal) &&
               AreEquivalent(leftLegacy, rightLegacy);
    }

    /// <summary>
    /// Gives the target the same payload record as the source, replacing any payload the target
    /// had. If the source has none, the target is left unchanged rather than cleared.
    /// </summary>
    internal static void CopyPersistencePayload(DrawingItem source, DrawingItem target)
    {
        if (!LegacyNodePayloads.TryGetValue(source, out var payload))
        {
            return;
        }

        LegacyNodePayloads.Remove(target);
        LegacyNodePayloads.Add(target, payload);
    }

    /// <summary>
    /// Serializes without indentation. It throws when the item cannot be persisted, for example an
    /// unsupported tool type or a graffiti item lacking path attributes.
    /// </summary>
    public static string ExportLineXmlData(DrawingItem drawingItem)
    {
        return ToLegacyNode(ToLineItem(drawingItem)).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// XElement.Parse throws on malformed text. A well-formed root with any other local name is
    /// rejected, and its namespace is ignored.
    /// </summary>
    public static DrawLineItem ImportLineXmlData(string xml)
    {
        var doc = XElement.Parse(xml);
        if (doc.Name.LocalName != DrawLineElementName)
        {
            throw new InvalidDataException("LineXmlData root must be DrawLine.");
        }
        return FromLegacyNode(doc);
    }

    /// <summary>
    /// Turns the string fields and text extras into a DrawingStyle. Unparseable numbers fall back
    /// to width 1, opacity 1, background opacity 0.15 and font size 14. A DWStyle value not defined
    /// in DrawingDashStyle becomes 0.
    /// </summary>
    private static DrawingStyle ParseStyle(DrawLineItem src)
    {
        var style = new DrawingStyle
        {
            LineWidth = ParseDouble(src.Width, 1d),
            LineOpacity = ParseDouble(src.LineOpacity, 1d),
            DashStyle = (DrawingDashStyle)(Enum.IsDefined(typeof(DrawingDashStyle), ParseInt(src.DWStyle)) ? ParseInt(src.DWStyle) : 0),
            BackgroundEnabled = IsTrue(src.BKShow),
            BackgroundOpacity = ParseDouble(src.BKOpacity, 0.15),
            ArrowType = ParseInt(src.ArrowType),
            FontSize = ParseDouble(TryGetString(src.ExtraAttributes, TextFontSizeKey), 14d),
            TextFontFamilyName = TryGetString(src.ExtraAttributes, TextFontFamilyNameKey),
            TextColor = ToRuntimeBrushKey(TryGetString(src.ExtraAttributes, TextFontBrushKey)),
            TextBold = IsTrue(TryGetString(src.ExtraAttributes, TextBoldKey)),
            TextUnderline = IsTrue(TryGetString(src.ExtraAttributes, TextUnderlineKey)),
            BorderEnabled = IsTrue(TryGetString(src.ExtraAttributes, TextBorderVisibleKey))
        };

        // A blank color leaves the DrawingStyle default in place. Otherwise the converted runtime
        // key is used, or the raw key when conversion yields null.
        if (!string.IsNullOrWhiteSpace(src.LineColor))
        {
            style.LineColor = ToRuntimeBrushKey(src.LineColor) ?? src.LineColor;
        }

        if (!string.IsNullOrWhiteSpace(src.BKColor))
        {
            style.BackgroundColor = ToRuntimeBrushKey(src.BKColor) ?? src.BKColor;
        }

        // Text color falls back to the line color when the WordClr extra is missing or blank.
        if (string.IsNullOrWhiteSpace(style.TextColor))
        {
            style.TextColor = style.LineColor;
        }

        // Text-like tools mirror the line settings into the border properties. ToLineItemCore
        // reads the border fields back into the line attributes.
        if (IsTextLike(src.ToolType))
        {
            style.BorderColor = style.LineColor;
            style.BorderOpacity = style.LineOpacity;
            style.BorderWidth = style.LineWidth;
            style.BorderDashStyle = style.DashStyle;
        }

        return style;
    }

    /// <summary>
    /// Decodes ExtLine and ArrowType into "0"/"1" flags in ExtraAttributes, choosing one of four
    /// code families by tool type. Tools in none of the families store a single whole-line result
    /// in ExtendLine.
    /// </summary>
    private static void SyncLineProtocolFromLegacy(DrawingItem item, DrawLineItem src)
    {
        if (IsDirectionalLineType(item.ToolType))
        {
            var (defaultStart, defaultEnd) = GetDefaultExtensionFlags(item.ToolType);
            // Key points are passed so that codes 4 and 8 can be resolved against the order of the
            // two point distances.
            var (extendStart, extendEnd, legacyExtendLines) = DecodeExtendLine(src.ExtLine, src.KeyPoints, item.ToolType, defaultStart, defaultEnd);
            item.ExtendLine = legacyExtendLines;
            SetProtocolBool(item, "IsExtendStart", extendStart);
            SetProtocolBool(item, "IsExtendEnd", extendEnd);

            var (defaultArrowStart, defaultArrowEnd) = GetDefaultArrowFlags(item.ToolType);
            // The style's arrow type is rewritten too. An empty ArrowType on an ArrowLine decodes
            // to the default end arrow and arrow type 2.
            var (arrowStart, arrowEnd, arrowType) = DecodeArrowType(src.ArrowType, defaultArrowStart, defaultArrowEnd);
            item.Style.ArrowType = arrowType;
            SetProtocolBool(item, "IsArrowStart", arrowStart);
            SetProtocolBool(item, "IsArrowEnd", arrowEnd);
            return;
        }

        // Horizontal-extension tools store left and right flags. Code 0 or an unparseable value
        // uses the defaults, which are both true only for HorizonLine.
        if (IsHorizontalExtensionLineType(item.ToolType))
        {
            var (defaultLeft, defaultRight) = GetDefaultHorizontalExtensionFlags(item.ToolType);
            var (left, right) = DecodeHorizontalExtension(src.ExtLine, defaultLeft, defaultRight);
            SetProtocolBool(item, "IsExtendLeftLine", left);
            SetProtocolBool(item, "IsExtendRightLine", right);
            return;
        }

        // Vertical tools use their own codes: 1 means down only, 2 up only, 3 both.
        if (IsVerticalExtensionLineType(item.ToolType))
        {
            var (defaultUp, defaultDown) = GetDefaultVerticalExtensionFlags(item.ToolType);
            var (up, down) = DecodeVerticalExtension(src.ExtLine, defaultUp, defaultDown);
            SetProtocolBool(item, "IsExtendUpLine", up);
            SetProtocolBool(item, "IsExtendDownLine", down);
            return;
        }

        // Any other tool extends as a whole only for code 16.
        item.ExtendLine = DecodeWholeLineExtension(src.ExtLine);
    }

    /// <summary>
    /// Inverse of the decoders. It reads the protocol flags, where a missing value or one other
    /// than "0"/"1" takes the tool default, and picks the ExtLine code. For directional and
    /// horizontal tools, both flags give "12" and neither gives "32".
    /// </summary>
    private static string EncodeExtendLine(DrawingItem item)
    {
        if (IsDirectionalLineType(item.ToolType))
        {
            var (defaultStart, defaultEnd) = GetDefaultExtensionFlags(item.ToolType);
            var extendStart = GetProtocolBool(item, "IsExtendStart", defaultStart);
            var extendEnd = GetProtocolBool(item, "IsExtendEnd", defaultEnd);
            if (extendStart && extendEnd)
            {
                return BothLineExtensionsValue;
            }

            if (!extendStart && !extendEnd)
            {
                return NoLineExtensionValue;
            }

            // A single extension is written relative to distance order. With start distance 0 and
            // end distance 5, extending the start gives "8". With distances 10 and 3 it gives "4".
            // DecodeExtendLine applies the same comparison, so the flag round-trips as long as the
            // stored distances keep that order.
            var singleStartMatchesDistanceOrder = GetStartDistance(item.KeyPoints) <= GetEndDistance(item.KeyPoints);
            if (extendStart == singleStartMatchesDistanceOrder)
            {
                return "8";
            }

            return NoArrowValue;
        }

        // Horizontal codes: 12 both, 8 left only, 4 right only, 32 none.
        if (IsHorizontalExtensionLineType(item.ToolType))
        {
            var (defaultLeft, defaultRight) = GetDefaultHorizontalExtensionFlags(item.ToolType);
            var left = GetProtocolBool(item, "IsExtendLeftLine", defaultLeft);
            var right = GetProtocolBool(item, "IsExtendRightLine", defaultRight);
            return (left, right) switch
            {
                (true, true) => BothLineExtensionsValue,
                (true, false) => "8",
                (false, true) => NoArrowValue,
                _ => NoLineExtensionValue
            };
        }

        if (IsVerticalExtensionLineType(item.ToolType))
        {
            var (defaultUp, defaultDown) = GetDefaultVerticalExtensionFlags(item.ToolType);
            var up = GetProtocolBool(item, "IsExtendUpLine", defaultUp);
            var down = GetProtocolBool(item, "IsExtendDownLine", defaultDown);
            return (up, down) switch
            {
                (true, true) => "3",
                (true, false) => "2",
                (false, true) => "1",
                _ => NoLineExtensionValue
            };
        }

        // Whole-line tools persist only "16" or "32".
        return item.ExtendLine ? WholeLineExtensionValue : NoLineExtensionValue;
    }

    /// <summary>
    /// Only directional tools carry an arrow code. Other tools return empty, which
    /// SetOptionalAttribute turns into no ArrowType attribute.
    /// </summary>
    private static string EncodeArrowType(DrawingItem item)
    {
        if (!IsDirectionalLineType(item.ToolType))
        {
            return string.Empty;
        }

        var (defaultStart, defaultEnd) = GetDefaultArrowFlags(item.ToolType);
        var start = GetProtocolBool(item, "IsArrowStart", defaultStart);
        var end = GetProtocolBool(item, "IsArrowEnd", defaultEnd);
        return EncodeArrowType(start, end).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns start and end extension flags for a directional tool. Unparseable values and code 0
    /// use the tool defaults, and unlisted codes mean no extension.
    /// </summary>
    private static (bool Start, bool End, bool LegacyExtendLines) DecodeExtendLine(
        string value,
        IReadOnlyList<PointData> keyPoints,
        DrawingToolType toolType,
        bool defaultStart,
        bool defaultEnd)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode))
        {
            return (defaultStart, defaultEnd, false);
        }

        // Code 8 extends the start when the first key point's distance is not greater than the
        // second's, and the end otherwise. Code 4 does the opposite.
        if (mode is 4 or 8)
        {
            var startMatchesDistanceOrder = GetStartDistance(keyPoints) <= GetEndDistance(keyPoints);
            var start = (mode == 8) == startMatchesDistanceOrder;
            return (start, !start, false);
        }

        // Code 16 extends both ways only for HalfLine. 256 reads like 12, 128 as start only and 64
        // as end only, although EncodeExtendLine writes none of these three.
        return mode switch
        {
            0 => (defaultStart, defaultEnd, false),
            32 => (false, false, false),
            12 or 256 => (true, true, false),
            16 => toolType == DrawingToolType.HalfLine ? (true, true, false) : (false, false, false),
            128 => (true, false, false),
            64 => (false, true, false),
            _ => (false, false, false)
        };
    }

    /// <summary>
    /// Codes 1 start, 2 end, 3 both. Code 4 and any other number mean no arrows, normalized to 4. A
    /// non-numeric or empty value uses the defaults and re-encodes them.
    /// </summary>
    private static (bool Start, bool End, int ArrowType) DecodeArrowType(string value, bool defaultStart, bool defaultEnd)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode))
        {
            return mode switch
            {
                1 => (true, false, 1),
                2 => (false, true, 2),
                3 => (true, true, 3),
                4 => (false, false, 4),
                _ => (false, false, 4)
            };
        }

        return (defaultStart, defaultEnd, EncodeArrowType(defaultStart, defaultEnd));
    }

    /// <summary>
    /// Start and end give 3, start only 1, end only 2, neither 4. DecodeArrowType reverses this
    /// mapping.
    /// </summary>
    private static int EncodeArrowType(bool start, bool end)
    {
        return (start, end) switch
        {
            (true, true) => 3,
            (true, false) => 1,
            (false, true) => 2,
            _ => 4
        };
    }

    /// <summary>
    /// Code 0 and unparseable values yield the defaults. Code 32 and any other unlisted code yield
    /// no extension.
    /// </summary>
    private static (bool Left, bool Right) DecodeHorizontalExtension(string value, bool defaultLeft, bool defaultRight)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode) || mode == 0)
        {
            return (defaultLeft, defaultRight);
        }

        return mode switch
        {
            8 => (true, false),
            4 => (false, true),
            12 => (true, true),
            _ => (false, false)
        };
    }

    /// <summary>
    /// Same shape as the horizontal decoder, with vertical codes 1, 2 and 3.
    /// </summary>
    private static (bool Up, bool Down) DecodeVerticalExtension(string value, bool defaultUp, bool defaultDown)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode) || mode == 0)
        {
            return (defaultUp, defaultDown);
        }

        return mode switch
        {
            3 => (true, true),
            2 => (true, false),
            1 => (false, true),
            _ => (false, false)
        };
    }

    private static bool DecodeWholeLineExtension(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode) &&
               mode == 16;
    }

    /// <summary>
    /// Used when ExtLine is 0 or unparseable. Line extends both ways, HalfLine only at the end, and
    /// StraightLine and ArrowLine not at all.
    /// </summary>
    private static (bool Start, bool End) GetDefaultExtensionFlags(DrawingToolType toolType)
    {
        return toolType switch
        {
            DrawingToolType.HalfLine => (false, true),
            DrawingToolType.Line => (true, true),
            _ => (false, false)
        };
    }

    /// <summary>
    /// Only ArrowLine has a default arrow, at the end.
    /// </summary>
    private static (bool Start, bool End) GetDefaultArrowFlags(DrawingToolType toolType)
    {
        return toolType switch
        {
            DrawingToolType.ArrowLine => (false, true),
            _ => (false, false)
        };
    }

    private static (bool Left, bool Right) GetDefaultHorizontalExtensionFlags(DrawingToolType toolType)
    {
        return toolType switch
        {
            DrawingToolType.HorizonLine => (true, true),
            _ => (false, false)
        };
    }

    private static (bool Up, bool Down) GetDefaultVerticalExtensionFlags(DrawingToolType toolType)
    {
        return toolType switch
        {
            DrawingToolType.VerticalLine => (true, true),
            _ => (false, false)
        };
    }

    /// <summary>
    /// Tools using the start/end extension and arrow flags. This check comes first in each
    /// dispatch, so membership here decides which code set applies.
    /// </summary>
    private static bool IsDirectionalLineType(DrawingToolType toolType)
    {
        return toolType is DrawingToolType.Line
            or DrawingToolType.HalfLine
            or DrawingToolType.StraightLine
            or DrawingToolType.ArrowLine;
    }

    private static bool IsHorizontalExtensionLineType(DrawingToolType toolType)
    {
        return toolType is DrawingToolType.GoldenSectionLine
            or DrawingToolType.HorizonLine
            or DrawingToolType.TargetMeasureLine
            or DrawingToolType.AmplitudeRuler
            or DrawingToolType.PercentageLine
            or DrawingToolType.BullProfitLine
            or DrawingToolType.BearProfitLine;
    }

    private static bool IsVerticalExtensionLineType(DrawingToolType toolType)
    {
        return toolType is DrawingToolType.VerticalLine or DrawingToolType.TimeRuler;
    }

    /// <summary>
    /// The PointData overloads read stored distance strings, where unparseable text counts as 0.
    /// The DrawingAnchor overloads read runtime distances. A missing first or second point counts
    /// as distance 0.
    /// </summary>
    private static int GetStartDistance(IReadOnlyList<PointData> keyPoints)
    {
        return keyPoints.Count > 0 ? ParseInt(keyPoints[0].Distance) : 0;
    }

    private static int GetEndDistance(IReadOnlyList<PointData> keyPoints)
    {
        return keyPoints.Count > 1 ? ParseInt(keyPoints[1].Distance) : 0;
    }

    private static int GetStartDistance(IReadOnlyList<DrawingAnchor> keyPoints)
    {
        return keyPoints.Count > 0 ? keyPoints[0].Distance : 0;
    }

    private static int GetEndDistance(IReadOnlyList<DrawingAnchor> keyPoints)
    {
        return keyPoints.Count > 1 ? keyPoints[1].Distance : 0;
    }

    /// <summary>
    /// Only an exact "1" or "0" counts. A missing key or any other value returns the fallback,
    /// unlike GetExtraBool, which treats any present value other than "1" as false.
    /// </summary>
    private static bool GetProtocolBool(DrawingItem item, string key, bool fallback)
    {
        return item.ExtraAttributes.TryGetValue(key, out var value) &&
               TryParseProtocolBool(value, out var parsed)
            ? parsed
            : fallback;
    }

    private static void SetProtocolBool(DrawingItem item, string key, bool value)
    {
        item.ExtraAttributes[key] = value ? TrueValue : FalseValue;
    }

    /// <summary>
    /// result is true only for "1". The return value reports whether the string was either "1" or
    /// "0".
    /// </summary>
    private static bool TryParseProtocolBool(string value, out bool result)
    {
        result = string.Equals(value, TrueValue, StringComparison.Ordinal);
        return result || string.Equals(value, FalseValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds MultiLines from the tool's defaults with every default line hidden. Persisted
    /// CustomConfigs are then laid over them by ascending Index, so a line is visible only if a
    /// saved config with its index is checked. Of two configs with the same Index, only the later
    /// one remains.
    /// </summary>
    private static void SyncExtraConfigFromLegacy(DrawingItem item, DrawLineItem src)
    {
        var defaults = DrawingLegacyDefaults.CreateProtocolMultiLineDefaults(item.ToolType);
        if (defaults is not null)
        {
            foreach (var line in defaults.Lines)
            {
                line.IsVisible = false;
            }

            item.MultiLines = defaults;
        }

        foreach (var config in src.CustomConfigs.OrderBy(static config => config.Index))
        {
            // Indices outside the tool's supported range are dropped, for example index 11 on a
            // PercentageLine.
            if (!IsSupportedMultiLineSlot(item.ToolType, config.Index))
            {
                continue;
            }

            item.MultiLines ??= new MultiLineConfig();
            var line = ToMultiLineItem(config);
            var existingIndex = item.MultiLines.Lines.FindIndex(existing => existing.Index == line.Index);
            if (existingIndex >= 0)
            {
                item.MultiLines.Lines[existingIndex] = line;
            }
            else
            {
                item.MultiLines.Lines.Add(line);
            }
        }

        // Profit and loss tools also get a TwoConfig, with line index 1 as profit and index 2 as
        // loss. A missing line becomes a hidden copy of a fresh TwoConfig's default. IsPercentMode
        // and MarkShow default to true when absent.
        if (item.ToolType is DrawingToolType.BullProfitLine or DrawingToolType.BearProfitLine)
        {
            var fallback = new TwoConfig();
            var profit = item.MultiLines?.Lines.FirstOrDefault(line => line.Index == 1)
                ?? CloneMultiLineItem(fallback.ProfitLine, isVisible: false);
            var loss = item.MultiLines?.Lines.FirstOrDefault(line => line.Index == 2)
                ?? CloneMultiLineItem(fallback.LossLine, isVisible: false);

            item.TwoConfig = new TwoConfig
            {
                IsPercentMode = GetExtraBool(item, "IsPercentMode", true),
                ShowText = GetExtraBool(item, "MarkShow", true),
                ProfitLine = profit,
                LossLine = loss
            };
        }
    }

    /// <summary>
    /// Copies every field and extra into a new object, overriding only visibility, so the fallback
    /// lines share no instance with the TwoConfig they came from.
    /// </summary>
    private static MultiLineItem CloneMultiLineItem(MultiLineItem source, bool isVisible)
    {
        var item = new MultiLineItem
        {
            Index = source.Index,
            Value = source.Value,
            IsVisible = isVisible,
            BrushKey = source.BrushKey,
            Opacity = source.Opacity,
            DashStyle = source.DashStyle,
            Price = source.Price,
            Label = source.Label
        };
        foreach (var pair in source.ExtraAttributes)
        {
            item.ExtraAttributes[pair.Key] = pair.Value;
        }

        return item;
    }

    /// <summary>
    /// For text-like tools the text style is written back as string extras, overwriting copies
    /// taken from the runtime extras. LineName becomes TextContent because ResolveProtocolLineName
    /// persists a fixed name. TextMaxLength is only added when missing, as "-1".
    /// </summary>
    private static void SyncStyleToLegacyAttributes(DrawingItem src, DrawLineItem target)
    {
        if (IsTextLike(src.ToolType))
        {
            target.ExtraAttributes[TextFontSizeKey] = src.Style.FontSize.ToString(CultureInfo.InvariantCulture);
            target.ExtraAttributes[TextFontFamilyNameKey] = src.Style.TextFontFamilyName ?? string.Empty;
            target.ExtraAttributes[TextFontBrushKey] = ToCloudBrushKey(src.Style.TextColor ?? src.Style.LineColor, 0);
            target.ExtraAttributes[TextContentKey] = src.LineName ?? string.Empty;
            target.ExtraAttributes[TextBoldKey] = src.Style.TextBold ? TrueValue : FalseValue;
            target.ExtraAttributes[TextUnderlineKey] = src.Style.TextUnderline ? TrueValue : FalseValue;
            target.ExtraAttributes[TextBorderVisibleKey] = src.Style.BorderEnabled ? TrueValue : FalseValue;
            target.ExtraAttributes.TryAdd(TextMaxLengthKey, "-1");
        }
    }

    /// <summary>
    /// Returns true when ToLineItemCore should write only the path's end points. With fewer than
    /// two key points the four path attributes are dropped. With two or more but incomplete path
    /// attributes, they are dropped and the method throws.
    /// </summary>
    private static bool SyncGraffitiPathToLegacy(DrawingItem src, DrawLineItem target)
    {
        if (src.ToolType != DrawingToolType.Graffiti)
        {
            return false;
        }

        if (src.KeyPoints.Count < 2)
        {
            target.ExtraAttributes.Remove("GraffitiPath");
            target.ExtraAttributes.Remove("XUintW");
            target.ExtraAttributes.Remove("YUnitH");
            target.ExtraAttributes.Remove("IsFlip");
            return false;
        }

        if (!GraffitiPathProtocolCodec.HasRequiredProtocolAttributes(target.ExtraAttributes))
        {
            target.ExtraAttributes.Remove("GraffitiPath");
            target.ExtraAttributes.Remove("XUintW");
            target.ExtraAttributes.Remove("YUnitH");
            target.ExtraAttributes.Remove("IsFlip");
            throw new InvalidDataException("Graffiti DrawLine must prepare the Windows path protocol before persistence.");
        }

        return true;
    }

    private static void SyncMultiLineToLegacy(DrawingItem src, DrawLineItem target)
    {
        if (src.TwoConfig is not null)
        {
            if (src.ToolType is DrawingToolType.BullProfitLine or DrawingToolType.BearProfitLine)
            {
                target.ExtraAttributes["IsPercentMode"] = src.TwoConfig.IsPercentMode ? TrueValue : FalseValue;
                target.ExtraAttributes["MarkShow"] = src.TwoConfig.ShowText ? TrueValue : FalseValue;
            }

            if (src.TwoConfig.ProfitLine.IsVisible)
            {
                AddLegacyCustomConfig(target, src.TwoConfig.ProfitLine, 1);
            }

            if (src.TwoConfig.LossLine.IsVisible)
            {
                AddLegacyCustomConfig(target, src.TwoConfig.LossLine, 2);
            }

            return;
        }

        if (src.MultiLines is null || src.MultiLines.Lines.Count == 0)
        {
            return;
        }

        foreach (var line in src.MultiLines.Lines
                     .Where(line => line.IsVisible && IsSupportedMultiLineSlot(src.ToolType, line.Index)))
        {
            // fallbackIndex is one past the configs already added, for example 3 for the third
            // visible line. It replaces a non-positive line index and sets the brush slot.
            AddLegacyCustomConfig(target, line, target.CustomConfigs.Count + 1);
        }
    }

    /// <summary>
    /// Valid multi-line indices: 1 to the default ratio count for JiangEnAngleLine, 1 to 10 for
    /// PercentageLine, and any index for other tools.
    /// </summary>
    private static bool IsSupportedMultiLineSlot(DrawingToolType toolType, int index)
    {
        return toolType switch
        {
            DrawingToolType.JiangEnAngleLine => index >= 1 && index <= JiangEnAngleLineTool.DefaultRatios.Count,
            DrawingToolType.PercentageLine => index >= 1 && index <= 10,
            _ => true
        };
    }

    /// <summary>
    /// Copies only names in LegacyExtraAttributeNames, so protocol flags and runtime bookkeeping
    /// keys stay behind.
    /// </summary>
    private static void CopyExtraAttributes(DrawingItem src, DrawLineItem target)
    {
        var legacyExtraNames = new HashSet<string>(LegacyExtraAttributeNames, StringComparer.Ordinal);
        foreach (var pair in src.ExtraAttributes)
        {
            if (!string.IsNullOrWhiteSpace(pair.Key) && legacyExtraNames.Contains(pair.Key))
            {
                target.ExtraAttributes[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Missing attributes become empty strings, except YDataType, which defaults to "20480". All
    /// other attributes are kept as extras.
    /// </summary>
    private static PointData ParsePoint(XElement element)
    {
        var item = new PointData
        {
            XTime = GetAttribute(element, "XTime", string.Empty),
            OpenPrice = GetAttribute(element, "OpenPrice", string.Empty),
            Distance = GetAttribute(element, "Distance", string.Empty),
            YDataType = GetAttribute(element, "YDataType", "20480"),
            YData = GetAttribute(element, "YData", string.Empty)
        };

        CaptureExtraAttributes(element, item.ExtraAttributes, "XTime", "OpenPrice", "Distance", "YDataType", "YData");
        return item;
    }

    /// <summary>
    /// BasePoint elements carry only XTime and OpenPrice. KeyPoint elements add Distance, YDataType
    /// (empty becomes "20480") and YData. Extras are applied last and replace any of these
    /// attributes whose name they share.
    /// </summary>
    private static XElement BuildPoint(string name, PointData point)
    {
        var element = new XElement(name,
            new XAttribute("XTime", point.XTime ?? string.Empty),
            new XAttribute("OpenPrice", point.OpenPrice ?? string.Empty));

        if (name == KeyPointElementName)
        {
            element.Add(
                new XAttribute("Distance", point.Distance ?? string.Empty),
                new XAttribute("YDataType", string.IsNullOrEmpty(point.YDataType) ? "20480" : point.YDataType),
                new XAttribute("YData", point.YData ?? string.Empty));
        }

        AddPreservedExtraAttributes(element, point.ExtraAttributes);
        return element;
    }

    /// <summary>
    /// Without a BKColor attribute the opacity is 0 whatever BKOpacity says. With one, a missing or
    /// unparseable BKOpacity gives 0.15. Price is null when absent or unparseable.
    /// </summary>
    private static DrawLineCustomConfig ParseCustomConfig(XElement element)
    {
        var brushKey = GetAttribute(element, CustomBrushKey, string.Empty);
        var item = new DrawLineCustomConfig
        {
            Index = ParseInt(GetAttribute(element, CustomIndexKey, "0")),
            IsChecked = IsTrue(GetAttribute(element, CustomCheckedKey, FalseValue)),
            Scale = ParseDouble(GetAttribute(element, CustomScaleKey, "0"), 0d),
            BrushKey = ToRuntimeBrushKey(brushKey) ?? string.Empty,
            Opacity = string.IsNullOrWhiteSpace(brushKey)
                ? 0d
                : ParseDouble(GetAttribute(element, CustomOpacityKey, "0.15"), 0.15),
            Price = ParseNullableDouble(GetAttribute(element, CustomPriceKey, string.Empty)),
            Content = GetAttribute(element, CustomContentKey, string.Empty)
        };

        // Price and Content are not in the known list, so they stay in ExtraAttributes as well;
        // BuildCustomConfig writes the current values over those copies.
        CaptureExtraAttributes(element, item.ExtraAttributes, CustomIndexKey, CustomCheckedKey, CustomScaleKey, CustomBrushKey, CustomOpacityKey);
        return item;
    }

    /// <summary>
    /// IsChecked is always written as "1", because only visible lines reach CustomConfigs on
    /// export. The brush slot is Index minus 1, floored at 0, so index 1 uses slot 0.
    /// </summary>
    private static XElement BuildCustomConfig(DrawLineCustomConfig config)
    {
        var element = new XElement(CustomConfigElementName,
            new XAttribute(CustomIndexKey, config.Index.ToString(CultureInfo.InvariantCulture)),
            new XAttribute(CustomCheckedKey, TrueValue),
            new XAttribute(CustomScaleKey, config.Scale.ToString(CultureInfo.InvariantCulture)),
            new XAttribute(CustomBrushKey, ToCloudCustomBrushKey(config.BrushKey, Math.Max(config.Index - 1, 0))),
            new XAttribute(CustomOpacityKey, config.Opacity.ToString(CultureInfo.InvariantCulture)));
        // SetAttributeValue with null removes the attribute, so a null Price or an empty Content
        // deletes any copy brought in by the extras.
        AddPreservedExtraAttributes(element, config.ExtraAttributes);
        element.SetAttributeValue(CustomPriceKey, config.Price?.ToString(CultureInfo.InvariantCulture));
        element.SetAttributeValue(CustomContentKey, string.IsNullOrEmpty(config.Content) ? null : config.Content);
        return element;
    }

    /// <summary>
    /// Scale becomes Value, IsChecked becomes visibility and Content becomes the label. Extras are
    /// copied into the new item's own dictionary.
    /// </summary>
    private static MultiLineItem ToMultiLineItem(DrawLineCustomConfig config)
    {
        var item = new MultiLineItem
        {
            Index = config.Index,
            Value = config.Scale,
            IsVisible = config.IsChecked,
            BrushKey = config.BrushKey,
            Opacity = config.Opacity,
            Price = config.Price,
            Label = config.Content
        };
        foreach (var pair in config.ExtraAttributes)
        {
            item.ExtraAttributes[pair.Key] = pair.Value;
        }

        return item;
    }

    /// <summary>
    /// Inverse mapping. A null opacity becomes 0.15 and a null label an empty string. The brush key
    /// uses fallbackIndex minus 1 even when the line has its own index.
    /// </summary>
    private static DrawLineCustomConfig ToCustomConfig(MultiLineItem line, int fallbackIndex)
    {
        var config = new DrawLineCustomConfig
        {
            Index = line.Index > 0 ? line.Index : fallbackIndex,
            IsChecked = line.IsVisible,
            Scale = line.Value,
            BrushKey = ToCloudCustomBrushKey(line.BrushKey, fallbackIndex - 1),
            Opacity = line.Opacity ?? 0.15,
            Price = line.Price,
            Content = line.Label ?? string.Empty
        };
        foreach (var pair in line.ExtraAttributes)
        {
            config.ExtraAttributes[pair.Key] = pair.Value;
        }

        return config;
    }

    private static void AddLegacyCustomConfig(DrawLineItem target, MultiLineItem line, int fallbackIndex)
    {
        target.CustomConfigs.Add(ToCustomConfig(line, fallbackIndex));
    }

    /// <summary>
    /// Unparseable parts take neutral values: distance 0, time DateTime.MinValue, and NaN for price
    /// and open price.
    /// </summary>
    private static DrawingAnchor ToAnchor(PointData point)
    {
        var anchor = new DrawingAnchor(
            ParseInt(point.Distance),
            ParseTime(point.XTime),
            ParseDouble(point.YData, double.NaN),
            ParseDouble(point.OpenPrice, double.NaN));

        foreach (var pair in point.ExtraAttributes)
        {
            anchor.ExtraProperty[pair.Key] = pair.Value;
        }

        return anchor;
    }

    /// <summary>
    /// Price and distance are written only when includePrice is true, and NaN prices become empty
    /// strings. Anchor extras that DrawingProtocolAnchorMapper marks as runtime properties are
    /// dropped.
    /// </summary>
    private static PointData ToPointData(
        DrawingAnchor anchor,
        bool includePrice,
        int baseDistance,
        bool preserveProtocolDistance = false)
    {
        var point = new PointData
        {
            XTime = anchor.RealTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            OpenPrice = double.IsNaN(anchor.OpenPrice) ? string.Empty : anchor.OpenPrice.ToString(CultureInfo.InvariantCulture),
            Distance = includePrice
                ? (preserveProtocolDistance
                    ? (anchor.ProtocolDistance ?? anchor.Distance)
                    : anchor.Distance - baseDistance).ToString(CultureInfo.InvariantCulture)
                : string.Empty,
            YDataType = "20480",
            YData = includePrice && !double.IsNaN(anchor.Price) ? anchor.Price.ToString(CultureInfo.InvariantCulture) : string.Empty
        };

        foreach (var pair in anchor.ExtraProperty)
        {
            if (!DrawingProtocolAnchorMapper.IsRuntimeAnchorProperty(pair.Key))
            {
                point.ExtraAttributes[pair.Key] = pair.Value;
            }
        }

        return point;
    }

    /// <summary>
    /// Copies a key point as the synthesized base point with price -1, keeping its distance, time,
    /// display time and protocol distance.
    /// </summary>
    private static DrawingAnchor CloneAsRuntimeBasePoint(DrawingAnchor source)
    {
        var clone = new DrawingAnchor(source.Distance, source.RealTime, -1d, source.OpenPrice)
        {
            CurrentDisplayTime = source.CurrentDisplayTime,
            ProtocolDistance = source.ProtocolDistance
        };

        foreach (var pair in source.ExtraProperty)
        {
            clone.ExtraProperty[pair.Key] = pair.Value;
        }

        return clone;
    }

    /// <summary>
    /// Text-like tools always persist the fixed or display name, since their text goes to
    /// TextContent. Other tools persist their own name when it is nonblank. Fallback order is the
    /// protocol resolver, then the registry display name, then the enum name.
    /// </summary>
    private static string ResolveProtocolLineName(DrawingItem item)
    {
        var fixedProtocolName = DrawingProtocolLineNameResolver.Resolve(item.ToolType);
        var fallbackName = fixedProtocolName ?? DrawingToolRegistry.Get(item.ToolType)?.DisplayName ?? item.ToolType.ToString();
        if (IsTextLike(item.ToolType))
        {
            return fallbackName;
        }

        if (!string.IsNullOrWhiteSpace(item.LineName))
        {
            return item.LineName;
        }

        return fallbackName;
    }

    /// <summary>
    /// Returns a copy, so editing the result never changes the stored payload.
    /// </summary>
    private static XElement? TryGetLegacyNode(DrawingItem item)
    {
        return LegacyNodePayloads.TryGetValue(item, out var payload)
            ? new XElement(payload.Node)
            : null;
    }

    /// <summary>
    /// Any previous payload is dropped first. If stripping leaves no attributes, children or text,
    /// nothing is stored and the item's signature stays empty.
    /// </summary>
    private static void AttachLegacyNode(DrawingItem item, XElement node)
    {
        LegacyNodePayloads.Remove(item);
        var unknownPayload = BuildUnknownPayload(node);
        var signature = BuildUnknownPayloadSignature(unknownPayload);
        if (signature.Length == 0)
        {
            return;
        }

        LegacyNodePayloads.Add(item, new LegacyNodePayload(unknownPayload, signature));
    }

    private static string GetUnknownPayloadSignature(DrawingItem item)
    {
        return LegacyNodePayloads.TryGetValue(item, out var payload)
            ? payload.UnknownPayloadSignature
            : string.Empty;
    }

    /// <summary>
    /// Strips every known attribute by local name and every point and config child. What remains is
    /// the data this adapter does not interpret.
    /// </summary>
    private static XElement BuildUnknownPayload(XElement node)
    {
        var clone = new XElement(node);
        var knownAttributes = new HashSet<string>(CoreAttributeNames.Concat(LegacyExtraAttributeNames).Concat(RuntimeOnlyAttributeNames), StringComparer.Ordinal);
        foreach (var attribute in clone.Attributes().ToArray())
        {
            if (knownAttributes.Contains(attribute.Name.LocalName))
            {
                attribute.Remove();
            }
        }

        clone.Elements()
            .Where(static element => element.Name.LocalName is BasePointElementName or KeyPointElementName or CustomConfigElementName)
            .Remove();
        return clone;
    }

    /// <summary>
    /// An empty signature means nothing unknown. Otherwise the compact XML string is used, so
    /// attribute order and content must match exactly.
    /// </summary>
    private static string BuildUnknownPayloadSignature(XElement unknownPayload)
    {
        return unknownPayload.HasAttributes || unknownPayload.HasElements || !string.IsNullOrWhiteSpace(unknownPayload.Value)
            ? unknownPayload.ToString(SaveOptions.DisableFormatting)
            : string.Empty;
    }

    /// <summary>
    /// Every field is compared ordinally as a string, so "1.0" and "1" differ. List comparisons are
    /// order-sensitive.
    /// </summary>
    private static bool AreEquivalent(DrawLineItem left, DrawLineItem right)
    {
        return left.ToolType == right.ToolType &&
               left.IsLocked == right.IsLocked &&
               string.Equals(left.Id, right.Id, StringComparison.Ordinal) &&
               string.Equals(left.LineType, right.LineType, StringComparison.Ordinal) &&
               string.Equals(left.LineName, right.LineName, StringComparison.Ordinal) &&
               string.Equals(left.IsCrossPeriod, right.IsCrossPeriod, StringComparison.Ordinal) &&
               string.Equals(left.SourcePeriodID, right.SourcePeriodID, StringComparison.Ordinal) &&
               string.Equals(left.PeriodID, right.PeriodID, StringComparison.Ordinal) &&
               string.Equals(left.Width, right.Width, StringComparison.Ordinal) &&
               string.Equals(left.LineColor, right.LineColor, StringComparison.Ordinal) &&
               string.Equals(left.LineOpacity, right.LineOpacity, StringComparison.Ordinal) &&
               string.Equals(left.DWStyle, right.DWStyle, StringComparison.Ordinal) &&
               string.Equals(left.BKShow, right.BKShow, StringComparison.Ordinal) &&
               string.Equals(left.BKColor, right.BKColor, StringComparison.Ordinal) &&
               string.Equals(left.BKOpacity, right.BKOpacity, StringComparison.Ordinal) &&
               string.Equals(left.Show, right.Show, StringComparison.Ordinal) &&
               string.Equals(left.ExtLine, right.ExtLine, StringComparison.Ordinal) &&
               string.Equals(left.ArrowType, right.ArrowType, StringComparison.Ordinal) &&
               AreEquivalent(left.BasePoint, right.BasePoint) &&
               AreEquivalent(left.KeyPoints, right.KeyPoints) &&
               AreEquivalent(left.CustomConfigs, right.CustomConfigs) &&
               AreEquivalent(left.ExtraAttributes, right.ExtraAttributes);
    }

    private static bool AreEquivalent(PointData? left, PointData? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null || right is null)
        {
            return false;
        }

        return string.Equals(left.XTime, right.XTime, StringComparison.Ordinal) &&
               string.Equals(left.OpenPrice, right.OpenPrice, StringComparison.Ordinal) &&
               string.Equals(left.Distance, right.Distance, StringComparison.Ordinal) &&
               string.Equals(left.YDataType, right.YDataType, StringComparison.Ordinal) &&
               string.Equals(left.YData, right.YData, StringComparison.Ordinal) &&
               AreEquivalent(left.ExtraAttributes, right.ExtraAttributes);
    }

    private static bool AreEquivalent(IReadOnlyList<PointData> left, IReadOnlyList<PointData> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (!AreEquivalent(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so two NaN scales match. Price uses lifted != on
    /// nullable doubles, where null equals only null.
    /// </summary>
    private static bool AreEquivalent(IReadOnlyList<DrawLineCustomConfig> left, IReadOnlyList<DrawLineCustomConfig> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            var x = left[index];
            var y = right[index];
            if (x.Index != y.Index ||
                x.IsChecked != y.IsChecked ||
                !x.Scale.Equals(y.Scale) ||
                !x.Opacity.Equals(y.Opacity) ||
                x.Price != y.Price ||
                !string.Equals(x.BrushKey, y.BrushKey, StringComparison.Ordinal) ||
                !string.Equals(x.Content, y.Content, StringComparison.Ordinal) ||
                !AreEquivalent(x.ExtraAttributes, y.ExtraAttributes))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Requires equal counts and every left key present on the right with an ordinal-equal value.
    /// The right dictionary's comparer decides key matching.
    /// </summary>
    private static bool AreEquivalent(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var rightValue) ||
                !string.Equals(pair.Value, rightValue, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only local names are compared and stored, so namespace prefixes are lost. When two
    /// attributes share a local name, the last one wins.
    /// </summary>
    private static void CaptureExtraAttributes(XElement element, Dictionary<string, string> target, params string[] knownNames)
    {
        var known = knownNames.ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in element.Attributes())
        {
            if (!known.Contains(attribute.Name.LocalName))
            {
                target[attribute.Name.LocalName] = attribute.Value;
            }
        }
    }

    /// <summary>
    /// Only legacy extra names are written onto the element, and null values become empty
    /// attributes.
    /// </summary>
    private static void AddExtraAttributes(XElement element, Dictionary<string, string> attributes)
    {
        var legacyExtraNames = new HashSet<string>(LegacyExtraAttributeNames, StringComparer.Ordinal);
        foreach (var pair in attributes)
        {
            if (!string.IsNullOrWhiteSpace(pair.Key) && legacyExtraNames.Contains(pair.Key))
            {
                element.SetAttributeValue(pair.Key, pair.Value ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// For point and config elements, every nonblank key except the runtime-only ones is written.
    /// </summary>
    private static void AddPreservedExtraAttributes(XElement element, Dictionary<string, string> attributes)
    {
        var runtimeOnlyNames = new HashSet<string>(RuntimeOnlyAttributeNames, StringComparer.Ordinal);
        foreach (var pair in attributes)
        {
            if (!string.IsNullOrWhiteSpace(pair.Key) &&
                !runtimeOnlyNames.Contains(pair.Key))
            {
                element.SetAttributeValue(pair.Key, pair.Value ?? string.Empty);
            }
        }
    }

    private static void RemoveAttributes(XElement element, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            element.Attribute(name)?.Remove();
        }
    }

    private static void SetAttribute(XElement element, string name, string value)
    {
        element.SetAttributeValue(name, value ?? string.Empty);
    }

    private static void SetOptionalAttribute(XElement element, string name, string? value)
    {
        element.SetAttributeValue(name, string.IsNullOrEmpty(value) ? null : value);
    }

    /// <summary>
    /// The explicit string cast gives null only for a missing attribute, so only absence triggers
    /// the fallback; an empty attribute stays empty.
    /// </summary>
    private static string GetAttribute(XElement element, string name, string fallback)
    {
        return (string?)element.Attribute(name) ?? fallback;
    }

    private static string? TryGetString(DrawingItem item, string key)
    {
        return item.ExtraAttributes.TryGetValue(key, out var value) ? value : null;
    }

    private static string? TryGetString(Dictionary<string, string> attributes, string key)
    {
        return attributes.TryGetValue(key, out var value) ? value : null;
    }

    private static string GetLegacyLineType(DrawingItem item)
    {
        return GetPersistentLineType(item.ToolType);
    }

    /// <summary>
    /// Throws for values not defined in DrawingToolType or not supported by DrawLineCloudProtocol.
    /// Otherwise returns the enum's integer as invariant text.
    /// </summary>
    private static string GetPersistentLineType(DrawingToolType toolType)
    {
        if (!Enum.IsDefined(toolType) || !DrawLineCloudProtocol.IsSupportedLineType(toolType))
        {
            throw new InvalidDataException($"Unsupported persistent DrawingToolType: {(int)toolType}.");
        }

        return ((int)toolType).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The out value is the raw cast even when the type is unsupported, so callers must check the
    /// return value first.
    /// </summary>
    internal static bool TryResolveCloudLineType(DrawingToolType toolType, out int cloudLineType)
    {
        cloudLineType = (int)toolType;
        return DrawLineCloudProtocol.IsSupportedLineType(toolType);
    }

    /// <summary>
    /// Text-like tools persist their border settings in the line fields, mirroring ParseStyle.
    /// </summary>
    private static string ResolveLegacyLineColor(DrawingItem item)
    {
        return IsTextLike(item.ToolType) ? item.Style.BorderColor : item.Style.LineColor;
    }

    private static double ResolveLegacyLineOpacity(DrawingItem item)
    {
        return IsTextLike(item.ToolType) ? item.Style.BorderOpacity : item.Style.LineOpacity;
    }

    private static double ResolveLegacyLineWidth(DrawingItem item)
    {
        return IsTextLike(item.ToolType) ? item.Style.BorderWidth : item.Style.LineWidth;
    }

    private static DrawingDashStyle ResolveLegacyDashStyle(DrawingItem item)
    {
        return IsTextLike(item.ToolType) ? item.Style.BorderDashStyle : item.Style.DashStyle;
    }

    /// <summary>
    /// Only numeric strings are accepted. An enum name such as "Line" fails integer parsing and
    /// throws.
    /// </summary>
    private static DrawingToolType ParsePersistentToolType(string value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
        {
            var parsed = (DrawingToolType)intValue;
            if (Enum.IsDefined(parsed) && DrawLineCloudProtocol.IsSupportedLineType(parsed))
            {
                return parsed;
            }
        }

        throw new InvalidDataException($"Unsupported DrawLine LineType: '{value}'.");
    }

    private static string? ToRuntimeBrushKey(string? colorKey)
    {
        return string.IsNullOrWhiteSpace(colorKey)
            ? null
            : ChartProtocolBrushKeyConverter.ToRuntime(colorKey);
    }

    private static string ToCloudBrushKey(string? colorKey, int lineIndex)
    {
        return ChartProtocolBrushKeyConverter.ToDrawLineCloud(colorKey, lineIndex);
    }

    /// <summary>
    /// The key is converted to its runtime form before the surface-brush check. A case-insensitive
    /// match becomes "Brush.Gray1", and anything else is converted with lineIndex.
    /// </summary>
    private static string ToCloudBackgroundBrushKey(string? colorKey, int lineIndex)
    {
        var runtimeKey = ChartProtocolBrushKeyConverter.ToRuntime(colorKey);
        return string.Equals(runtimeKey, "Brush.SurfacePrimary", StringComparison.OrdinalIgnoreCase)
            ? "Brush.Gray1"
            : ToCloudBrushKey(runtimeKey, lineIndex);
    }

    /// <summary>
    /// An empty key stays empty, so a config without a brush writes an empty BKColor, which
    /// ParseCustomConfig reads back as opacity 0.
    /// </summary>
    private static string ToCloudCustomBrushKey(string colorKey, int lineIndex)
    {
        return string.IsNullOrWhiteSpace(colorKey)
            ? string.Empty
            : ToCloudBrushKey(colorKey, lineIndex);
    }

    /// <summary>
    /// A present value counts as true only when it is exactly "1".
    /// </summary>
    private static bool GetExtraBool(DrawingItem item, string key, bool defaultValue)
    {
        return item.ExtraAttributes.TryGetValue(key, out var value) ? IsTrue(value) : defaultValue;
    }

    /// <summary>
    /// Text-like tools keep their text in TextContent and their frame style in the border fields.
    /// </summary>
    internal static bool IsTextLike(DrawingToolType type)
    {
        return type is DrawingToolType.Text
            or DrawingToolType.ArrowMarker
            or DrawingToolType.ArrowMarkUp
            or DrawingToolType.Callout
            or DrawingToolType.ArrowMarkDown;
    }

    /// <summary>
    /// Requires exactly the yyyyMMddHHmmss pattern. Anything else becomes DateTime.MinValue, which
    /// ToPointData writes back in the same pattern.
    /// </summary>
    private static DateTime ParseTime(string value)
    {
        return DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : DateTime.MinValue;
    }

    /// <summary>
    /// Parses with the invariant culture. Null, empty or out-of-range text gives 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
    /// separator. The invariant culture requires '.', so "0,15" falls back.
    /// </summary>
    private static double ParseDouble(string? value, double fallback)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Same parsing rules, but a failure is reported as null instead of a fallback.
    /// </summary>
    private static double? ParseNullableDouble(string? value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Exact ordinal match, so null, "0", "true" and " 1" are all false.
    /// </summary>
    private static bool IsTrue(string? value)
    {
        return string.Equals(value, TrueValue, StringComparison.Ordinal);
    }
}
