using UnityEngine;

/// <summary>
/// Вешается на корневой объект GameManagers.
/// Гарантирует единственный экземпляр и переживает перезагрузку сцен.
/// </summary>
public class GameManagersRoot : MonoBehaviour
{
    public static GameManagersRoot Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
}
