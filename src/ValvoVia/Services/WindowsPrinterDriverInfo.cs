/*
 * Immutable record pairing a printer driver's name with its environment string.
 */
namespace ValvoVia.Services;

public sealed record WindowsPrinterDriverInfo(string Name, string Environment);
