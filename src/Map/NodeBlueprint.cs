using UnityEngine;

namespace Map
{
    /// <summary>A kind of node the map may place: its type and the icon drawn for it.</summary>
    public class NodeBlueprint : ScriptableObject
    {
        public Sprite sprite;
        public NodeType nodeType;
    }
}
