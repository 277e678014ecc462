/*
 * At start, gives the object a random local rotation, each 0–360 angle scaled by the matching
 * rotation component. Each frame it then moves the object along axis in its own space at speed
 * units per second.
 */
using UnityEngine;

public class CFX_Demo_Translate : MonoBehaviour
{
    public float speed = 30.0f;
    public Vector3 rotation = Vector3.forward;
    public Vector3 axis = Vector3.forward;
    public bool gravity = false;

    Vector3 dir;

    // Use this for initialization
    void Start()
    {
        dir = new Vector3(Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f), Random.Range(0.0f, 360.0f));
        dir.Scale(rotation);

        transform.localEulerAngles = dir;
    }

    // Update is called once per frame
    void Update()
    {
        transform.Translate(axis * speed * Time.deltaTime, Space.Self);
    }
}
