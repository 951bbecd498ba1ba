/*
 * Four cannon states; a zeroed value starts out as Travel.
 */
namespace DRAVOLIN.Core
{
    public enum CannonState : byte { Travel, Deploying, Deployed, Packing }
}
