/*
 * Four capture states; the default zero value is Contested.
 */
namespace DRAVOLIN.Core
{
    public enum CaptureState : byte { Contested, Ours, Taking, PushingOut }
}
