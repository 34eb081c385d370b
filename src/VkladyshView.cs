/*
 * Hides every child VkladyshSticker, inactive ones included, in Awake. TryUnlockSticker then
 * reveals one by id and passes the card sprite's world bounds to its Init.
 */
using UnityEngine;

/// <summary>
/// Вкладыш серии: SpriteRenderer корня — сама карточка,
/// дочерние VkladyshSticker скрыты, пока стикер не открыт (GetVkladyshSticker на стороне коробки).
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class VkladyshView : MonoBehaviour
{
    private SpriteRenderer _cardRenderer;
    private VkladyshSticker[] _stickers;

    private void Awake()
    {
        _cardRenderer = GetComponent<SpriteRenderer>();
        _stickers = GetComponentsInChildren<VkladyshSticker>(true);
        for (int i = 0; i < _stickers.Length; i++)
            _stickers[i].gameObject.SetActive(false);
    }

    public bool TryUnlockSticker(string stickerId)
    {
        for (int i = 0; i < _stickers.Length; i++)
        {
            VkladyshSticker sticker = _stickers[i];
            // The first sticker with a matching id decides the result, and null entries are
            // skipped.
            if (sticker == null || sticker.stickerId != stickerId) continue;
            // A sticker that is already shown returns false without calling Init again.
            if (sticker.gameObject.activeSelf) return false;

            sticker.gameObject.SetActive(true);
            sticker.Init(_cardRenderer.bounds);
            Debug.Log($"[VkladyshView] Стикер '{stickerId}' открыт.");
            return true;
        }

        Debug.LogWarning($"[VkladyshView] Нет стикера с id '{stickerId}'.");
        return false;
    }
}
