/*
 * Field config provider that also persists a frozen column count with keys.
 */
using GalvaRia.Business;
using System.Collections.Generic;

namespace GalvaRia.Widgets.FieldSettings;

public interface IEditableFrozenColumnCountProvider : IFieldConfigProvider
{
    int DefaultFrozenColumnCount { get; }

    void Save(IReadOnlyList<string> keys, int frozenColumnCount);
}
