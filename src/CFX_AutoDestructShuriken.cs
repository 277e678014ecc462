/*
 * Checks the attached particle system every half second after each enable and, once neither it nor
 * its child systems hold live particles, deactivates or destroys the whole object.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(ParticleSystem))]
public class CFX_AutoDestructShuriken : MonoBehaviour
{
    public bool OnlyDeactivate;

    void OnEnable()
    {
        StartCoroutine("CheckIfAlive");
    }

    IEnumerator CheckIfAlive()
    {
        ParticleSystem ps = this.GetComponent<ParticleSystem>();

        while (ps != null)
        {
            yield return new WaitForSeconds(0.5f);

            if (!ps.IsAlive(true))
            {
                if (OnlyDeactivate)
                {
                    this.gameObject.SetActive(false);

                    // Ending the loop after deactivating lets OnEnable start a new check when the
                    // object is enabled again.
                    break;
                }
                else {
                    GameObject.Destroy(this.gameObject);
                    break;
				}
            }
        }
    }

}
