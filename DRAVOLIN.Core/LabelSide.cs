/*
 * Signed byte so Hidden can be -1; Right is zero, the default.
 */
namespace DRAVOLIN.Core
{
    public enum LabelSide : sbyte { Hidden = -1, Right, Left, Above, Below }
}
