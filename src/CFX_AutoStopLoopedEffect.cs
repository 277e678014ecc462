/*
 * Counts down effectDuration from each enable, then stops the particle system and its children and
 * disables any CFX_Demo_Translate on the same object.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class CFX_AutoStopLoopedEffect : MonoBehaviour
{
    public float effectDuration = 2.5f;

    float d;

    void OnEnable()
    {
        d = effectDuration;
    }

    // Update is called once per frame
    void Update()
    {

        // Once d reaches zero or below it stays there, so the stop runs only once per enable.
        if (d > 0)
        {
            d -= Time.deltaTime;

            if (d <= 0)
            {
                GetComponent<ParticleSystem>().Stop(true);

                CFX_Demo_Translate script = gameObject.GetComponent<CFX_Demo_Translate>();

                if (script != null)
                    script.enabled = false;
            }
        }
    }
}
