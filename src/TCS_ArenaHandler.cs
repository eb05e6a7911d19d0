using UnityEngine;

/// <summary>
/// Marks the arena scene: NetworkGameObjects works only where one exists.
/// </summary>
public class TCS_ArenaHandler : MonoBehaviour
{
}
