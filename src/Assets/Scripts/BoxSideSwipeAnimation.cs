/*
 * Plays a transition between two objects over slideDuration with SmoothStep easing. The outgoing
 * object moves from the local origin to swipeDir × slideDistance while fading out, and the
 * incoming one moves from the opposite side to the origin while fading in. At the end the outgoing
 * object is destroyed, and ForceComplete jumps to that end state when a new swipe starts, when the
 * swipe finishes or when the component is disabled.
 */
using UnityEngine;
using System.Collections;

public class BoxSideSwipeAnimation : MonoBehaviour
{
    [Tooltip("Расстояние сдвига за пределы экрана в мировых единицах.")]
    public float slideDistance = 4f;
    [Tooltip("Время полного перехода в секундах.")]
    public float slideDuration = 0.25f;

    /// <summary>
    /// The running swipe and its two objects, kept so ForceComplete can finish the swipe from
    /// outside the coroutine.
    /// </summary>
    private Coroutine _current;
    private GameObject _ghostOut;
    private GameObject _objIn;

    public void PlaySwipe(GameObject ghostOut, GameObject objIn, Vector3 swipeDir)
    {
        // A swipe still running is finished first: its outgoing object is destroyed and its
        // incoming one is placed at the origin before the new pair is tracked.
        ForceComplete();

        _ghostOut = ghostOut;
        _objIn = objIn;

        _current = StartCoroutine(SwipeRoutine(ghostOut, objIn, swipeDir));
    }

    public void ForceComplete()
    {
        if (_current != null)
        {
            StopCoroutine(_current);
            _current = null;
        }

        if (_ghostOut != null)
            Destroy(_ghostOut);

        if (_objIn != null)
        {
            // End state: the incoming object sits at its parent's origin with every child sprite
            // fully opaque.
            _objIn.transform.localPosition = Vector3.zero;
            SetAlpha(_objIn.GetComponentsInChildren<SpriteRenderer>(), 1f);
        }

        _ghostOut = null;
        _objIn = null;
    }

    private void OnDisable()
    {
        ForceComplete();
    }

    private IEnumerator SwipeRoutine(GameObject ghostOut, GameObject objIn, Vector3 dir)
    {
        Vector3 center = Vector3.zero;
        // Positions are local, so the motion is relative to each object's parent, and the length
        // of dir scales the distance as well.
        Vector3 outPos = center + dir * slideDistance;
        Vector3 inStartPos = center - dir * slideDistance;

        if (objIn != null)
        {
            objIn.transform.localPosition = inStartPos;
        }

        SpriteRenderer[] ghostRenders = ghostOut ? ghostOut.GetComponentsInChildren<SpriteRenderer>() : new SpriteRenderer[0];
        SpriteRenderer[] inRenders = objIn ? objIn.GetComponentsInChildren<SpriteRenderer>() : new SpriteRenderer[0];

        // The incoming object starts invisible at the far side before the first frame is drawn.
        SetAlpha(inRenders, 0f);

        float elapsed = 0f;
        while (elapsed < slideDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / slideDuration);
            // SmoothStep: at t = 0.25 the objects have moved 0.15625 of the way, and at t = 0.5
            // exactly half.
            float smoothT = Mathf.SmoothStep(0f, 1f, t);

            if (ghostOut)
            {
                ghostOut.transform.localPosition = Vector3.Lerp(center, outPos, smoothT);
            }

            if (objIn)
            {
                objIn.transform.localPosition = Vector3.Lerp(inStartPos, center, smoothT);
            }

            SetAlpha(ghostRenders, 1f - smoothT);
            SetAlpha(inRenders, smoothT);

            yield return null;
        }

        // The end runs through the same path as a forced finish, so the outgoing object is
        // destroyed and the tracked fields are cleared.
        ForceComplete();
    }

    private void SetAlpha(SpriteRenderer[] renderers, float alpha)
    {
        foreach (var r in renderers)
        {
            if (r == null) continue;
            Color c = r.color;
            c.a = alpha;
            r.color = c;
        }
    }
}
