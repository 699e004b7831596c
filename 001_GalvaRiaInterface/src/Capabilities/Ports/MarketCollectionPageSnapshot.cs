/*
 * Carries one page of securities from a market collection, with its page number, page size and
 * total count.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record MarketCollectionPageSnapshot(
    MarketCollectionDescriptorSnapshot Collection,
    int Page,
    int PageSize,
    int TotalCount,
    IReadOnlyList<Security> Securities);
