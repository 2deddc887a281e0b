/*
 * Immutable X, Y point with lux; direct and reflected parts default to zero.
 */
namespace DrabeRio;

public sealed record LuxPoint(
    double X,
    double Y,
    double Lux,
    double DirectLux = 0,
    double ReflectedLux = 0);
