/*
 * Two node kinds, Tree zero and Mine one, stored as bytes.
 */
namespace DRAVOLIN.Core
{
    public enum NodeKind : byte { Tree, Mine }
}
