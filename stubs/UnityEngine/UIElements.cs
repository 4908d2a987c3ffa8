// Stand-in for the engine API: UnityEngine.UIElements, of which the client names only the style
// sheet asset type.
namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}
