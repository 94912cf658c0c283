/*
 * Moves the object up and down on a sine wave around its Start local position; bobHeight sets
 * amplitude, bobSpeed frequency.
 */
using UnityEngine;

public class Bob : MonoBehaviour
{
    public float bobHeight = 0.01f;
    public float bobSpeed = 2f;

    private Vector3 startPos;

    void Start()
    {
        startPos = transform.localPosition;
    }

    void Update()
    {
        float offset = Mathf.Sin(Time.time * bobSpeed) * bobHeight;
        transform.localPosition = startPos + new Vector3(0, offset, 0);
    }
}
