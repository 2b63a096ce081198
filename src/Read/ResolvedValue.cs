/*
 * Immutable pair of a possibly null object and a Source string.
 */
namespace Dorroza.NorraTo.Read;

public readonly record struct ResolvedValue(object? Value, string Source);
