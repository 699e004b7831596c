/*
 * Persisted entry grouping module version records under one business type string.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.Ugc;

internal class BizTypeModel
{
    public string BizType { get; set; }
    public List<ModuleModel> ModuleList { get; set; } = [];
}
