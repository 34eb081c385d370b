/*
 * Turns a 2D collider into a clickable arrow. Every start of the Cut input action reads the
 * pointer position and converts it to world space with the main camera. OnClicked is raised only
 * if that point lies inside this object's collider. Each instance owns its own input map, which is
 * enabled and disabled along with the component.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(Collider2D))]
public class SideArrow : MonoBehaviour
{
    public ArrowDirection direction;

    private FP_InputMap inputMap;
    private Camera mainCam;
    private Collider2D col;

    // Событие, по которому мы скажем менеджеру, что тыкнули
    public event System.Action OnClicked;

    void Awake()
    {
        inputMap = new FP_InputMap();
        mainCam = Camera.main;
        col = GetComponent<Collider2D>();
    }

    void OnEnable()
    {
        inputMap.Enable();
        inputMap.Player.Cut.started += OnClick;
    }

    void OnDisable()
    {
        inputMap.Player.Cut.started -= OnClick;
        inputMap.Disable();
    }

    private void OnClick(InputAction.CallbackContext ctx)
    {
        Vector2 screenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = mainCam.ScreenToWorldPoint(screenPos);

        if (col.OverlapPoint(worldPos))
            OnClicked?.Invoke();
    }
}

public enum ArrowDirection { Left, Right, Up, Down }
