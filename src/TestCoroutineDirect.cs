/*
 * Starts a coroutine on start that logs a line, waits one second, then logs a second line.
 */
using UnityEngine;
using System.Collections;

public class TestCoroutineDirect : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(FakeCoroutine());
    }

    IEnumerator FakeCoroutine()
    {
        Debug.Log("🔥 [DirectUnity] TEST FAKE COROUTINE STARTED");
        yield return new WaitForSeconds(1);
        Debug.Log("✅ [DirectUnity] TEST FAKE COROUTINE ENDED");
    }
}
