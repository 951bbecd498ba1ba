/*
 * A sealed MonoBehaviour with no state; its static reset does nothing.
 */
using UnityEngine;

namespace DRAVOLIN
{
    public sealed class ClaimView : MonoBehaviour
    {
        internal static void ResetStatics()
        {
        }
    }
}
