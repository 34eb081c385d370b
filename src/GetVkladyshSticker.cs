/*
 * Hands a mouse click on this object's collider to the VkladyshView given through SetVkladysh,
 * which is asked to unlock the sticker with this id, and only logs a warning while no view is set.
 */
using UnityEngine;

public class GetVkladyshSticker : MonoBehaviour
{
    [Header("Должен совпадать с VkladyshSticker.stickerId")]
    public string stickerId;

    private VkladyshView _vkladysh;

    public void SetVkladysh(VkladyshView vkladysh) => _vkladysh = vkladysh;

    private void OnMouseDown()
    {
        if (_vkladysh == null)
        {
            Debug.LogWarning("[GetVkladyshSticker] VkladyshView не назначен.");
            return;
        }
        _vkladysh.TryUnlockSticker(stickerId);
    }
}
