/*
 * Immutable 3D vector value with record equality; Up points along positive Z.
 */
namespace DrabeRio;

public readonly record struct Vector3D(double X, double Y, double Z)
{
    public static readonly Vector3D Up = new(0, 0, 1);
}
