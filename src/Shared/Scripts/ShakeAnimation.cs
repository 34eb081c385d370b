/*
 * Jitters the object's local position by a random offset within a circle of radius shakeAmount
 * each frame for shakeDuration seconds. It then returns the object to the local position captured
 * in Awake. Play restarts a running shake from that rest position, and disabling the object stops
 * the shake and restores the position.
 */
using System.Collections;
using UnityEngine;

public class ShakeAnimation : MonoBehaviour
{
    public float shakeAmount = 0.05f;   // интенсивность тряски
    public float shakeDuration = 0.2f;  // длительность тряски

    private Vector3 _originLocalPos;
    private Coroutine _shakeCoroutine;

    private void Awake()
    {
        // Captured once, so every shake ends at the position the object had at Awake.
        _originLocalPos = transform.localPosition;
    }

    public void Play()
    {
        // если трясёмся — перезапускаем
        if (_shakeCoroutine != null)
        {
            StopCoroutine(_shakeCoroutine);
            transform.localPosition = _originLocalPos;
        }
        _shakeCoroutine = StartCoroutine(ShakeRoutine());
    }

    private IEnumerator ShakeRoutine()
    {
        float elapsed = 0f;

        while (elapsed < shakeDuration)
        {
            elapsed += Time.deltaTime;
            Vector2 offset = Random.insideUnitCircle * shakeAmount;

            transform.localPosition = _originLocalPos + new Vector3(offset.x, offset.y, 0f);
            yield return null;
        }

        // возвращаем в центр
        transform.localPosition = _originLocalPos;
        _shakeCoroutine = null;
    }

    private void OnDisable()
    {
        // если объект выключили — возвращаем на место
        if (_shakeCoroutine != null)
        {
            StopCoroutine(_shakeCoroutine);
            transform.localPosition = _originLocalPos;
            _shakeCoroutine = null;
        }
    }
}
