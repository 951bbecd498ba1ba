/*
 * Explore states; Unexplored is zero, the default for a fresh field.
 */
namespace DRAVOLIN.Core
{
    public enum ExploreState : byte { Unexplored, Explored, Visible }
}
