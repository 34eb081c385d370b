/*
 * Serializable record pairing a screen ID string with a camera target Transform.
 */
using UnityEngine;

[System.Serializable]
public class ScreenData
{
    [Tooltip("Уникальное имя экрана (например: PC, MainRoom, Cabinet, Garden)")]
    public string screenID;

    [Tooltip("Пустышка, куда прилетит камера")]
    public Transform cameraPoint;
}
