/// <summary>The difficulty an expedition's monsters are set to.</summary>
public enum MonsterLevel
{
    Easy
}
