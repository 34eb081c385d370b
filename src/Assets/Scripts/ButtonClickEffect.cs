/*
 * Plays click feedback at a world position in one of two modes picked by `mode`. In Particle mode
 * it either moves and replays a particle system already in a scene, or spawns a copy of a prefab
 * and destroys it once its particles can have finished. In GameObject mode a coroutine spawns the
 * prefab and can override its TextMeshPro text. Over `duration` seconds it then raises the object
 * by `flyDistance` while fading the text alpha. `SetEffectText` only changes the text used by
 * later `Play` calls.
 */
using System.Collections;
using UnityEngine;

public class ButtonClickEffect : MonoBehaviour
{
    public enum EffectMode { Particle, GameObject }

    [Header("Режим эффекта")]
    public EffectMode mode = EffectMode.GameObject;

    [Header("Particle режим")]
    [Tooltip("ParticleSystem на сцене или префаб — будет запущен в точке клика")]
    public ParticleSystem particleEffect;

    [Header("GameObject режим")]
    [Tooltip("Префаб объекта эффекта (например, TextMeshPro с суммой)")]
    public GameObject effectPrefab;
    [Tooltip("Текст эффекта. Если пустой — берётся как есть из префаба")]
    public string effectText = "";
    [Tooltip("Расстояние полёта вверх")]
    public float flyDistance = 1.2f;
    [Tooltip("Длительность анимации")]
    public float duration = 0.9f;

    public void Play(Vector3 position)
    {
        if (mode == EffectMode.Particle)
            PlayParticle(position);
        else
            StartCoroutine(PlayGameObject(position));
    }

    public void SetEffectText(string text)
    {
        effectText = text;
    }

    void PlayParticle(Vector3 position)
    {
        if (particleEffect == null) return;

        // A prefab asset has no valid scene, so it must be cloned; an object already in a loaded
        // scene is reused in place.
        var inScene = particleEffect.gameObject.scene.IsValid();
        if (inScene)
        {
            particleEffect.transform.position = position;
            particleEffect.Play();
        }
        else
        {
            var ps = Instantiate(particleEffect, position, Quaternion.identity);
            ps.Play();
            // Lifetime covers emission plus the longest particle life, e.g. duration 1 and max
            // start lifetime 0.5 give 1.5 seconds.
            Destroy(ps.gameObject, ps.main.duration + ps.main.startLifetime.constantMax);
        }
    }

    IEnumerator PlayGameObject(Vector3 position)
    {
        if (effectPrefab == null) yield break;

        var go = Instantiate(effectPrefab, position, Quaternion.identity);
        Destroy(go, duration); // убирается и тогда, когда кнопку выключили посреди анимации
        var tmp = go.GetComponent<TMPro.TextMeshPro>();
        if (tmp != null && !string.IsNullOrEmpty(effectText))
            tmp.text = effectText;

        Vector3 startPos = position;
        Vector3 endPos = position + Vector3.up * flyDistance;
        Color startColor = tmp != null ? tmp.color : Color.white;

        float elapsed = 0f;
        // The `go != null` test ends the loop once the scheduled Destroy has removed the object.
        while (elapsed < duration && go != null)
        {
            // With duration 0.9 and elapsed 0.45, t is 0.5: the object is halfway up and the alpha
            // is 0.5. If duration is zero or less, the loop body never runs.
            float t = elapsed / duration;
            go.transform.position = Vector3.Lerp(startPos, endPos, t);
            if (tmp != null)
            {
                var c = startColor;
                c.a = 1f - t;
                tmp.color = c;
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        Destroy(go);
    }
}
