/*
 * Plays onClip, if one is set, on a newly added AudioSource, then destroys the whole GameObject
 * after time seconds through a name-based Invoke.
 */
using UnityEngine;

public class AudioTrigger : MonoBehaviour
{
    public AudioClip onClip;
    public float time = 3f;

    void Start()
    {
        AudioSource audio = gameObject.AddComponent<AudioSource>();
        if (onClip != null)
        {
            audio.clip = onClip;
            audio.Play();
        }
        AutoDestroy(time);
    }

    void AutoDestroy(float time)
    {
        Invoke("Destroy", time);
    }

    public void Destroy()
    {
        Destroy(gameObject);
    }
}
