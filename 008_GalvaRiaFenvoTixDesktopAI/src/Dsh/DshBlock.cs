/*
 * A Dsh block: a numeric identifier paired with its display name.
 */
using System.Net.Http;
using System.Text.Json;
using GalvaRia.Http;
using GalvaRia.Util;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshBlock(int Id, string Name);
