/*
 * Immutable pair of X and Y floats, compared by value.
 */
namespace ValdeVo.Models
{
    public readonly record struct FocusPoint(float X, float Y);
}
