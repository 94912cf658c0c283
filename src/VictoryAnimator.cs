/*
 * Counts the victory EXP and JP rewards down to zero on screen over a set time, while each bar
 * fills through that reward's per-level segments. The coroutine advances one frame at a time,
 * splits a single shared countdown between the two counters, and asks ComputeMultiSegmentFill for
 * each bar's fill. It then sets final values once time runs out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class VictoryAnimator : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private Image expBar;
    [SerializeField] private Text expText;

    [SerializeField] private Image jpBar;
    [SerializeField] private Text jpText;


    ///<summary>
    /// Animates gained EXP and JP rewards at proportional speeds and updates UI bars and texts.
    /// Both EXP and JP reach zero simultaneously after totalDuration seconds.
    ///</summary>
        public IEnumerator AnimateGainedRewards(int totalExpGained, List<int> expPerLevel, int totalJpGained, List<int> jpPerLevel, float totalDuration)
    {
        // Local copies of segment lists
        var expSegments = new List<int>(expPerLevel);
        var jpSegments = new List<int>(jpPerLevel);

        // With 300 EXP and 100 JP at half progress the pool is 200, split 150 and 50, so both
        // counters reach zero together.
        float totalAll = totalExpGained + totalJpGained;
        float t = 0f;

        while (t < totalDuration)
        {
            t += Time.deltaTime;
            // The clamp stops the last overshooting frame from lerping past zero.
            float progressUnclamped = Mathf.Clamp01(t / totalDuration);

            float countdown = Mathf.Lerp(totalAll, 0f, progressUnclamped);
            float expCount = totalAll != 0f ? countdown * (totalExpGained / totalAll) : 0f;
            float jpCount = totalAll != 0f ? countdown * (totalJpGained / totalAll) : 0f;

            // Rounding up keeps a counter above zero until progress is complete.
            expText.text = Mathf.CeilToInt(expCount).ToString();
            jpText.text = Mathf.CeilToInt(jpCount).ToString();

            expBar.fillAmount = ComputeMultiSegmentFill(expSegments, totalExpGained, progressUnclamped);
            jpBar.fillAmount = ComputeMultiSegmentFill(jpSegments, totalJpGained, progressUnclamped);

            yield return null;
        }

        // The last loop frame may not show the exact end state, so the end values are set here.
        expText.text = "0";
        jpText.text = "0";
        expBar.fillAmount = 1f;
        jpBar.fillAmount = 1f;
    }

    private float ComputeMultiSegmentFill(List<int> segments, int total, float u)
    {
        float value = u * total;
        float baseVal = 0f;

        // Segments [100, 200], total 300, u 0.5 give value 150. The first segment is passed (base
        // 100), and the second returns 100/300 + 0.25 × 200/300 = 0.5.
        for (int i = 0; i < segments.Count; i++)
        {
            float segVal = segments[i];

            // A zero-length segment always passes this test, so the division below never sees
            // zero.
            if (value >= baseVal + segVal)
            {
                baseVal += segVal;
            }
            else
            {
                float remainder = (value - baseVal) / segVal;
                return (baseVal / total) + remainder * (segVal / total);
            }
        }

        // Reached when value lies past every segment, or when the list is empty.
        return 1f;
    }
}
