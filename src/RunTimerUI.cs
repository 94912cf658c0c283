/// <summary>How a run's clock reads: m:ss padded to mm:ss under an hour, h:mm:ss from there on.</summary>
public static class RunTimerUI
{
    public static string FormatTime(float seconds)
    {
        int total = seconds > 0f ? (int)seconds : 0;
        int hours = total / 3600;
        int minutes = total / 60 % 60;
        int secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes:00}:{secs:00}";
    }
}
