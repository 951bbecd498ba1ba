/*
 * Four resource types; Wood is zero, Gold one, Stone two, Food three.
 */
namespace DRAVOLIN.Core
{
    public enum ResourceType : byte { Wood, Gold, Stone, Food }
}
