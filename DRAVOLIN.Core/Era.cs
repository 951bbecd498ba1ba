/*
 * Three eras in declared order; Camp is zero and the default.
 */
namespace DRAVOLIN.Core
{
    public enum Era : byte { Camp, Wood, Stone }
}
