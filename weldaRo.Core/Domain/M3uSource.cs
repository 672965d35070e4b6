/*
 * Where M3U data is read from: memory, database or live cache.
 */
namespace weldaRo.Core.Domain;

public enum M3uSource
{
    Memory = 0,
    Database = 1,
    LiveCache = 2
}
