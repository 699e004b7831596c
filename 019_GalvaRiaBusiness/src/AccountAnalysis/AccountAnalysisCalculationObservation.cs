/*
 * Pairs the calculation state with its raw next-synchronization date string.
 */
namespace GalvaRia.Business.AccountAnalysis;

internal sealed record AccountAnalysisCalculationObservation(
    AccountAnalysisCalculationState State,
    string NextSynchronizationDate);
