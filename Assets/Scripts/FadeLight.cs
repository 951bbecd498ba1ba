/*
 * On each enable, fades the attached light from its current intensity to zero over Seconds, then
 * disables it.
 */
using UnityEngine;

namespace DRAVOLIN
{
    [RequireComponent(typeof(Light))]
    public class FadeLight : MonoBehaviour
    {
        public float Seconds=0.5f;
        private Light _light;private float _start,_t;
        private void OnEnable(){_light=GetComponent<Light>();_start=_light.intensity;_t=0f;}
        private void Update()
        {
            _t+=Time.deltaTime;
            // The 0.05 floor keeps a zero or negative Seconds from dividing by zero.
            _light.intensity=Mathf.Lerp(_start,0f,_t/Mathf.Max(0.05f,Seconds));
            if(_t>=Seconds)_light.enabled=false;
        }
    }
}
