/*
 * Holds compression and decompression throughput, in GIPS as SevenZipParser returns it.
 */
namespace ReviewBench.Core;

public readonly record struct CompressDecompress(double CompressionGips, double DecompressionGips);
