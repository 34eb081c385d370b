// Класс в форме того, что Input System генерирует из действий проекта (FP_InputMap.inputactions).
using System;
using UnityEngine.InputSystem;

public partial class FP_InputMap : IDisposable
{
    private readonly InputAction m_Player_Cut;
    private readonly InputAction m_Player_PointerPosition;
    private readonly InputAction m_Player_Menu;

    public FP_InputMap()
    {
        // Cut is a Button, so it raises started on press and canceled on release, which
        // HiddenObjectGameRule uses as blade down and blade up.
        m_Player_Cut = new InputAction("Cut", InputActionType.Button, "<Mouse>/leftButton");
        // PointerPosition reads the mouse position in screen pixels, and Menu is bound to Escape.
        m_Player_PointerPosition = new InputAction("PointerPosition", InputActionType.Value, "<Mouse>/position");
        m_Player_Menu = new InputAction("Menu", InputActionType.Button, "<Keyboard>/escape");
    }

    /// <summary>
    /// Enable and Disable switch all three actions together.
    /// </summary>
    public void Enable()
    {
        m_Player_Cut.Enable();
        m_Player_PointerPosition.Enable();
        m_Player_Menu.Enable();
    }

    public void Disable()
    {
        m_Player_Cut.Disable();
        m_Player_PointerPosition.Disable();
        m_Player_Menu.Disable();
    }

    public void Dispose()
    {
        Disable();
    }

    /// <summary>
    /// Each access builds a new wrapper struct that holds only this map, so every wrapper returns
    /// the same three actions.
    /// </summary>
    public PlayerActions Player => new PlayerActions(this);

    public struct PlayerActions
    {
        private readonly FP_InputMap m_Wrapper;
        public PlayerActions(FP_InputMap wrapper) { m_Wrapper = wrapper; }
        public InputAction Cut => m_Wrapper.m_Player_Cut;
        public InputAction PointerPosition => m_Wrapper.m_Player_PointerPosition;
        public InputAction Menu => m_Wrapper.m_Player_Menu;
    }
}
