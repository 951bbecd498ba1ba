/*
 * Three damage looks as bytes; the default zero value is Whole.
 */
namespace DRAVOLIN.Core
{
    public enum DamageLook : byte { Whole, Smoking, Burning }
}
