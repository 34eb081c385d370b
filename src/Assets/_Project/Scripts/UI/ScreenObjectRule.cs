/*
 * Serializable rule tying one GameObject to a set of screen IDs. ShowOnListed or HideOnListed
 * decides whether the listed screens show or hide it. Fade durations and a starting scale, clamped
 * to 0.7–1 in the Inspector, shape the animation.
 */
using UnityEngine;

[System.Serializable]
public class ScreenObjectRule
{
    [Tooltip("Объект, который должен показываться/скрываться в зависимости от экрана")]
    public GameObject target;

    [Tooltip("Режим правила")]
    public ScreenVisibilityMode mode;

    [Tooltip("Список экранов, для которых работает правило")]
    public string[] screenIDs;

    [Header("Анимация")]
    [Tooltip("Если объект UI-типа, будет плавное появление/скрытие")]
    public bool animate = true;

    [Tooltip("Длительность появления")]
    public float fadeInDuration = 0.2f;

    [Tooltip("Длительность скрытия")]
    public float fadeOutDuration = 0.15f;

    [Tooltip("Стартовый scale при появлении")]
    [Range(0.7f, 1f)]
    public float appearFromScale = 0.96f;
}

public enum ScreenVisibilityMode { ShowOnListed, HideOnListed }
