/*
 * Defines a generic result record for paged quote microstructure data. It pairs a TSummary summary
 * with a list of TDetail rows, collection paging info, and the missing-field and warning lists,
 * each under a fixed JSON name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote
{
    /// <summary>
    /// Only Summary is marked nullable. Details, MissingFields and Warnings are declared as
    /// non-null lists.
    /// </summary>
    public sealed record QuoteMicrostructurePagedCapabilityResult<TSummary, TDetail>(
        [property: JsonPropertyName("security")] QuoteSecurityContext Security,
        [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("summary")] TSummary? Summary,
        [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
        [property: JsonPropertyName("details")] IReadOnlyList<TDetail> Details,
        [property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields,
        [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
}
