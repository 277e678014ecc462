/*
 * At start, picks a normalized vector from three random 0–360 values, masks it per component with
 * axis, and adds baseDir. Each frame it then moves the object along that vector in local space,
 * and also by gravity if that is set.
 */
using UnityEngine;

public class CFX_Demo_RandomDirectionTranslate : MonoBehaviour
{
    public float speed = 30.0f;
    public Vector3 baseDir = Vector3.zero;
    public Vector3 axis = Vector3.forward;
    public bool gravity = false;

    Vector3 dir;

    // Use this for initialization
    void Start()
    {
        dir = new Vector3(Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f)).normalized;
        dir.Scale(axis);

        dir += baseDir;
    }

    // Update is called once per frame
    void Update()
    {
        transform.Translate(dir * speed * Time.deltaTime);

        if (gravity)
            transform.Translate(Physics.gravity * Time.deltaTime);
    }
}
