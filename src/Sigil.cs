/// <summary>
/// A sigil's kind, active or passive, and its id.
/// </summary>
[System.Serializable]
public class Sigil
{
    public enum SigilType { Active, Passive }

    public SigilType Type;
    public string SigilId;
}
