/*
 * Three marshal abilities, numbered zero to two as declared.
 */
namespace DRAVOLIN.Core
{
    public enum MarshalAbility : byte { Barrage, Scout, ArmoredTrain }
}
