using System;

namespace Map
{
    /// <summary>An inclusive range of whole numbers, as the map config writes it.</summary>
    [Serializable]
    public class IntMinMax
    {
        public int min;
        public int max;
    }
}
