/// <summary>
/// Names for the sigil kinds outside <see cref="Sigil"/>: an action sigil is an active one.
/// </summary>
public static class SigilType
{
    public const Sigil.SigilType Active = Sigil.SigilType.Active;
    public const Sigil.SigilType Action = Sigil.SigilType.Active;
}
