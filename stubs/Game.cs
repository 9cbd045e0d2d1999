// Stand-in for the game's own types that a hovered and used piece goes through. The game declares
// them in the global namespace.
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}
