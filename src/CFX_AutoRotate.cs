using UnityEngine;

public class CFX_AutoRotate : MonoBehaviour
{
    public Vector3 rotation;
    public Space space = Space.Self;

    // Update is called once per frame
    void Update()
    {
        // Rotation is in degrees per second per axis.
        transform.Rotate(rotation * Time.deltaTime, space);
    }
}
