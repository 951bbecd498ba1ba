/*
 * Three posse modes; Fight is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum PosseMode : byte { Fight, Follow, CatchUp }
}
