/*
 * Three choices of axis: X only, Y only, or both together.
 */
namespace GdxUnity
{
    public enum MoveActionMode
    {
        X,
        Y,
        XY
    }
}
