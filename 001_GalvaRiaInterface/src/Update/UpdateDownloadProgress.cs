/*
 * Pairs a completed download fraction with the transfer rate in bytes per second.
 */
namespace GalvaRia.Interface.Update;

public readonly record struct UpdateDownloadProgress(double Fraction, long BytesPerSecond);
