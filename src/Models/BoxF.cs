/*
 * Immutable float rectangle given by its left and top corner, width and height.
 */
namespace ValdeVo.Models
{
    public readonly record struct BoxF(float Left, float Top, float Width, float Height);
}
