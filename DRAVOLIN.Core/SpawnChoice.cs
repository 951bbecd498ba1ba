/*
 * Four spawn choices; Settlement is zero, the default for a field.
 */
namespace DRAVOLIN.Core
{
    public enum SpawnChoice : byte { Settlement, Camp, Campfire, Leader }
}
