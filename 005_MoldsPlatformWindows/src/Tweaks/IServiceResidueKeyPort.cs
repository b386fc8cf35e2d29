/*
 * Port over service residue keys: list names, read or delete one, and create one from a Start
 * value snapshot.
 */
using System.Collections.Frozen;

namespace Molds.Platform.Windows.Tweaks;

internal interface IServiceResidueKeyPort
{
    string ReadContext();
    IReadOnlyList<string> ListNames();
    ServiceResidueKeyObservation Read(string name);
    void Delete(string name);
    void Create(string name, Molds.Platform.Windows.Registry.RegistryValueSnapshot start);
}
