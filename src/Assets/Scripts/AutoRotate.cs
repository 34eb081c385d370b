/*
 * Spins the object each frame by RotateAngle degrees per second, in local space.
 */
using UnityEngine;

public class AutoRotate : MonoBehaviour
{
    public Vector3 RotateAngle;

    void Update()
    {
        transform.Rotate(RotateAngle * Time.deltaTime, Space.Self);
    }
}
