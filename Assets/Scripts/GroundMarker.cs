using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A marker component for ground pieces; it carries no behaviour of its own.
    /// </summary>
    public class GroundMarker : MonoBehaviour
    {
    }
}
