/*
 * Sends three sample lines to HeroSubtitleSystem on start: a plain one, a tech one and a critical
 * one, the last two with an extra string ID.
 */
using UnityEngine;

public class SubtitleTest : MonoBehaviour
{
    private void Start()
    {
        HeroSubtitleSystem.Show("Обычная реплика.");
        HeroSubtitleSystem.ShowTech("Недостаточно денег.", "no_money");
        HeroSubtitleSystem.ShowCritical("Сейчас это действие недоступно.", "blocked_action");
    }
}
