/*
 * Drops the object once, when it starts, from dropHeight above its scene position down onto that
 * position. It then makes one short hop of bounceFactor up and back down, and a single coroutine
 * started from Start drives both phases.
 */
using System.Collections;
using UnityEngine;

public class BoxArrivalAnimation : MonoBehaviour
{
    [Tooltip("Высота от которой падает коробка (в мировых единицах)")]
    public float dropHeight = 3f;

    [Tooltip("Время падения в секундах")]
    public float dropDuration = 0.4f;

    [Tooltip("Величина отскока")]
    public float bounceFactor = 0.15f;

    [Tooltip("Время отскока")]
    public float bounceDuration = 0.15f;

    private void Start()
    {
        StartCoroutine(ArrivalCoroutine());
    }

    private IEnumerator ArrivalCoroutine()
    {
        // The position at Start is the landing spot; both phases interpolate relative to it.
        Vector3 targetPos = transform.position;
        Vector3 startPos = targetPos + Vector3.up * dropHeight;

        transform.position = startPos;

        float elapsed = 0f;
        while (elapsed < dropDuration)
        {
            elapsed += Time.deltaTime;
            // t*t eases in: with dropDuration 0.4 and elapsed 0.2, t is 0.5 and the lerp factor is
            // 0.25, so at the default height the box sits 2.25 units up. Lerp clamps factors above
            // 1, so the last frame cannot overshoot.
            float t = elapsed / dropDuration;
            // Ускорение вниз (ease-in)
            transform.position = Vector3.Lerp(startPos, targetPos, t * t);
            yield return null;
        }

        transform.position = targetPos;

        // Быстрый отскок вверх
        Vector3 bouncePos = targetPos + Vector3.up * bounceFactor;

        elapsed = 0f;
        while (elapsed < bounceDuration)
        {
            elapsed += Time.deltaTime;
            // Sin(t·π) runs 0→1→0 and peaks halfway through the hop; once t passes 1 the sine
            // turns negative, Lerp clamps it to 0, and the box stays on targetPos.
            float t = elapsed / bounceDuration;
            // Замедление к пику (ease-out)
            transform.position = Vector3.Lerp(targetPos, bouncePos, Mathf.Sin(t * Mathf.PI));
            yield return null;
        }

        // Возвращение в исходную позицию без затухания
        transform.position = targetPos;
    }
}
