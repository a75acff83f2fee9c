/*
 * Unity component whose empty Start and Update hooks add no per-frame behavior.
 */
using UnityEngine;

public class StatusView : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
    }
}
