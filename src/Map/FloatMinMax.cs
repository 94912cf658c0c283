using System;

namespace Map
{
    /// <summary>A range of distances, as the map config writes it.</summary>
    [Serializable]
    public class FloatMinMax
    {
        public float min;
        public float max;
    }
}
