/*
 * Spawns floating combat numbers and text at world positions, each as a group from
 * numberGroupPrefab holding one digitPrefab child per character. Every child gets its text, colour
 * and DigitBounce entry settings. OnExit then waits a hold time, fades and/or shrinks the group,
 * and destroys it. Every duration is divided by the gameplay animation speed setting. Show and
 * ShowText return at once, while the blocking variants are coroutines for callers to yield on, and
 * they spawn nothing when Wait.Instant is set. CreateLabel is separate: it builds a single text
 * element in the same container, styled to match the digits.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CombatNumberManager : MonoBehaviour
{
    /// <summary>
    /// Awake assigns this without checking for an existing instance, so the last manager to wake
    /// becomes the one other code reaches.
    /// </summary>
    public static CombatNumberManager Instance { get; private set; }

    [Header("Positioning")]
    [SerializeField] private float zOffset = -0.1f; // Negative moves it "up" in screen space compared to world space depth, allowing it to float over entities

    [Header("Prefabs & Canvas")]
    [SerializeField] private GameObject numberGroupPrefab; // Parent prefab for each group of digits
    [SerializeField] private GameObject digitPrefab;

    /// <summary>
    /// Awake calls GetComponentInParent on this field without a null check, so it must be assigned
    /// even though Container falls back to this transform.
    /// </summary>
    [SerializeField] private Transform combatNumbersContainer; // Parent for all instantiated digits

    [Header("Animation Settings")]
    [SerializeField] private DigitEnterAnimation enterAnim = DigitEnterAnimation.PositionBounce;
    /// <summary>
    /// enterAnim is handed to DigitBounce.Play for every character, while exitAnim only chooses
    /// which branches run in OnExit's loop.
    /// </summary>
    [SerializeField] private DigitExitAnimation exitAnim = DigitExitAnimation.FadeAndShrink;
    [SerializeField] private float bounceScale = 1.4f;
    [SerializeField] private float bounceHeight = 25f;
    /// <summary>
    /// enterDuration is the total entry time for a whole group and is divided evenly across its
    /// characters, not spent per character.
    /// </summary>
    [SerializeField] private float enterDuration = 0.25f;

    /// <summary>
    /// holdDuration is the time from spawn until the exit animation starts; fadeDuration is how
    /// long that exit lasts.
    /// </summary>
    [SerializeField] private float holdDuration = 0.25f;
    [SerializeField] private float fadeDuration = 0.25f;

    private const float LabelFontSize = 16f;

    private void Awake()
    {
        Instance = this;

        // Force the parent canvas high enough to render above CommunicationUI panels
        var canvas = combatNumbersContainer.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas.overrideSorting = true;
            // 32767 is the largest value a 16-bit sorting order holds, so nothing else on a
            // sorting layer can draw above this canvas.
            canvas.sortingOrder = 32767;
        }
    }

    /// <summary>
    /// Creates an empty label that callers fill in. The font and material are copied from the digit
    /// prefab's text, searching inactive children too, so labels match the combat numbers. The
    /// pivot at bottom centre makes the label grow upward from where it is placed. Its scale is the
    /// group prefab's x scale times the scale argument, or 0.0075 without a prefab; for example,
    /// 0.01 × 2 gives 0.02.
    /// </summary>
    public TextMeshProUGUI CreateLabel(string name, float scale)
    {
        var tmp = CodeUIBuilder.CreateText(combatNumbersContainer, name, string.Empty, LabelFontSize, Color.white, TextAlignmentOptions.Bottom);

        var digitText = digitPrefab != null ? digitPrefab.GetComponentInChildren<TMP_Text>(true) : null;
        if (digitText != null)
        {
            tmp.font = digitText.font;
            tmp.fontSharedMaterial = digitText.fontSharedMaterial;
        }

        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;

        var rt = tmp.rectTransform;
        rt.pivot = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(320f, 20f);

        float baseScale = numberGroupPrefab != null
            ? numberGroupPrefab.transform.localScale.x
            : 0.0075f;
        rt.localScale = new Vector3(baseScale * scale, baseScale * scale, 1f);

        return tmp;
    }

    public float ZOffset => zOffset;

    /// <summary>
    /// Falls back to this component's own transform when no container is assigned.
    /// </summary>
    public Transform Container => combatNumbersContainer != null ? combatNumbersContainer : transform;

    /// <summary>
    /// Fire-and-forget: the exit coroutine runs on this manager, so the caller continues
    /// immediately.
    /// </summary>
    public void Show(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit = false)
    {
        var (group, holdTime) = CreateNumberGroup(worldPosition, amount, type, isCrit);
        StartCoroutine(OnExit(group, holdTime));
    }

    /// <summary>
    /// Blocks only for the hold time. The fade runs as a separate coroutine and may still be
    /// playing when the caller resumes. Under Wait.Instant it yields a single frame and shows
    /// nothing.
    /// </summary>
    public IEnumerator ShowBlocking(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit = false)
    {
        if (Wait.Instant) { yield return null; yield break; }
        var (group, holdTime) = CreateNumberGroup(worldPosition, amount, type, isCrit);

        // Start regular fade loop in parallel
        StartCoroutine(OnExit(group, holdTime));

        // Wait for the hold time
        yield return new WaitForSeconds(holdTime);
    }

    /// <summary>
    /// Builds a number group shared by Show and ShowBlocking. The sign is dropped by Mathf.Abs, so
    /// damage versus heal is conveyed only by the colour for the HitType.
    /// </summary>
    private (GameObject group, float holdTime) CreateNumberGroup(Vector3 worldPosition, int amount, BattleController.HitType type, bool isCrit)
    {
        // 1. Instantiate the parent group
        GameObject group = Instantiate(numberGroupPrefab, combatNumbersContainer);

        // Apply world position and z-offset
        worldPosition.z += zOffset;
        // The group is placed in world space after being parented, so the container's layout does
        // not move it.
        group.transform.position = worldPosition;

        // Apply independent scales
        float sizeScale = isCrit ? 1.5f : 1.0f;
        // The scale is multiplied rather than assigned so the prefab's base scale is kept; a crit
        // makes it half again as large.
        group.transform.localScale *= sizeScale;

        // 2. Convert amount to string
        string numStr = Mathf.Abs(amount).ToString();

        // 3. Determine color based on HitType
        Color textColor = GetColorForType(type);

        // Read gameplay animation speed setting (1 = default speed, 2 = double speed, 0.5 = half speed)
        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        // Example: enterDuration 0.25 at animation speed 2 gives 0.125 s in total, and a
        // four-digit "1234" gives delayPerDigit 0.03125 s.
        float totalParentDuration = enterDuration * (1f / animSpeed);
        // An int always formats to at least one character, so the zero branch only guards the
        // division.
        float delayPerDigit = numStr.Length > 0 ? (totalParentDuration / numStr.Length) : 0f;

        // 4. Instantiate each digit as a child of the group
        for (int i = 0; i < numStr.Length; i++)
        {
            // Digits are children of the group so that OnExit's group scaling shrinks them
            // together.
            GameObject dGo = Instantiate(digitPrefab, group.transform);

            var tmp = dGo.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp == null)
            {
                Debug.LogWarning("Digit prefab missing TextMeshProUGUI!");
                // The instance stays under the group without text and is destroyed with it at
                // exit.
                continue;
            }

            tmp.text = numStr[i].ToString();
            tmp.color = textColor;

            // Configure and play animations on the child DigitBounce
            var bounce = dGo.GetComponentInChildren<DigitBounce>();

            if (bounce != null)
            {
                bounce.delayPerDigit = delayPerDigit;
                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = totalParentDuration;
                // Every child receives identical settings; only the index passed to Play differs
                // between characters.
                bounce.Play(i, enterAnim);
            }
        }

        // Example: holdDuration 0.25 at animation speed 0.5 gives a 0.5 s hold.
        float holdTime = holdDuration * (1f / animSpeed);
        return (group, holdTime);
    }

    /// <summary>
    /// Colours and scale are captured before the wait so the exit animates from the values the
    /// group had when spawned. Mathf.Lerp clamps t, so a final frame that overshoots the duration
    /// gives alpha 0. Shrinking uses the ease-out curve 1 − (1 − t)², so the group shrinks quickly
    /// at first; at t = 0.5 it is already at a quarter of its size.
    /// </summary>
    private IEnumerator OnExit(GameObject group, float delay)
    {
        // Collect all text components of the group
        var texts = group.GetComponentsInChildren<TMP_Text>();

        // Store initial colors
        Color[] originalColors = new Color[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            originalColors[i] = texts[i].color;
        }

        Vector3 originalScale = group.transform.localScale;

        yield return new WaitForSeconds(delay);

        // Exit: Local manual animations on parent
        float timer = 0f;

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float modifiedFadeDuration = fadeDuration * (1f / animSpeed);
        while (timer < modifiedFadeDuration)
        {
            timer += Time.deltaTime;
            float t = timer / modifiedFadeDuration;

            // Manual Fade-Out of all text alpha
            if (exitAnim == DigitExitAnimation.Fade || exitAnim == DigitExitAnimation.FadeAndShrink)
            {
                float alphaFactor = Mathf.Lerp(1f, 0f, t);
                for (int i = 0; i < texts.Length; i++)
                {
                    // The per-text null check covers texts destroyed while the coroutine waited.
                    if (texts[i] != null)
                    {
                        Color c = originalColors[i];
                        c.a = alphaFactor;
                        texts[i].color = c;
                    }
                }
            }

            // Manual Shrink-Out of parent localScale
            if (exitAnim == DigitExitAnimation.Shrink || exitAnim == DigitExitAnimation.FadeAndShrink)
            {
                float easedT = 1f - Mathf.Pow(1f - t, 2f);
                float scaleFactor = Mathf.Lerp(1f, 0f, easedT);
                group.transform.localScale = originalScale * scaleFactor;
            }

            yield return null;
        }

        // Unity's null check is also false for an object already destroyed elsewhere, which avoids
        // destroying it twice.
        if (group != null)
        {
            Destroy(group);
        }
    }

    /// <summary>
    /// Derives the delay from holdDuration scaled by animation speed and returns the two-argument
    /// OnExit enumerator, so no separate coroutine is started here.
    /// </summary>
    private IEnumerator OnExit(GameObject group)
    {
        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float modifiedHoldDuration = holdDuration * (1f / animSpeed);
        return OnExit(group, modifiedHoldDuration);
    }

    /// <summary>
    /// Repeats the number-group setup without crit scaling or the missing-text warning. It yields
    /// OnExit as a nested coroutine, so the caller waits through both the hold and the fade.
    /// </summary>
    public IEnumerator ShowTextBlocking(Vector3 worldPosition, int amount, BattleController.HitType type)
    {
        if (Wait.Instant) { yield return null; yield break; }
        // 1. Instantiate the parent group
        GameObject group = Instantiate(numberGroupPrefab, combatNumbersContainer);

        // Apply world position and z-offset
        worldPosition.z += zOffset;
        group.transform.position = worldPosition;

        // 2. Convert amount to string
        string numStr = Mathf.Abs(amount).ToString();

        // 3. Determine color
        Color textColor = GetColorForType(type);

        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float totalParentDuration = enterDuration * (1f / animSpeed);
        float currentHoldDuration = holdDuration * (1f / animSpeed);
        float delayPerDigit = numStr.Length > 0 ? (totalParentDuration / numStr.Length) : 0f;

        // 4. Instantiate each digit
        for (int i = 0; i < numStr.Length; i++)
        {
            GameObject dGo = Instantiate(digitPrefab, group.transform);
            var tmp = dGo.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp == null) continue;

            tmp.text = numStr[i].ToString();
            tmp.color = textColor;

            var bounce = dGo.GetComponentInChildren<DigitBounce>();
            if (bounce != null)
            {
                bounce.delayPerDigit = delayPerDigit;
                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = totalParentDuration;
                bounce.Play(i, enterAnim);
            }
        }

        // Wait for the bounce to finish before running exit logic (matching non-blocking exit)
        yield return OnExit(group, currentHoldDuration);
    }

    /// <summary>
    /// Unlike ShowBlocking, this yields the whole exit, so the caller resumes only after the text
    /// has faded and been destroyed.
    /// </summary>
    public IEnumerator ShowTextBlocking(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        if (Wait.Instant) { yield return null; yield break; }
        var (group, holdTime) = CreateTextGroup(worldPosition, message, color, durationOverride);
        yield return OnExit(group, holdTime);
    }

    public void ShowText(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        var (group, holdTime) = CreateTextGroup(worldPosition, message, color, durationOverride);
        StartCoroutine(OnExit(group, holdTime));
    }

    /// <summary>
    /// Creates one child per character of the message, spaces included; an empty message yields a
    /// group with no children. A durationOverride above zero replaces holdDuration before speed
    /// scaling, and the default of −1 or a 0 keeps holdDuration. For example, an override of 1.0 at
    /// speed 2 gives a 0.5 s hold.
    /// </summary>
    private (GameObject group, float holdTime) CreateTextGroup(Vector3 worldPosition, string message, Color color, float durationOverride = -1f)
    {
        // 1. Instantiate the parent group
        GameObject group = Instantiate(numberGroupPrefab, combatNumbersContainer);

        // Apply world position and z-offset
        worldPosition.z += zOffset;
        group.transform.position = worldPosition;

        // Scale target time with gameplay animation speed preferences (2.0 = twice as fast)
        float animSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
        float totalParentDuration = enterDuration * (1f / animSpeed);
        float targetHoldDuration = (durationOverride > 0 ? durationOverride : holdDuration) * (1f / animSpeed);

        // Spread parent down/up bounce evenly across all characters in the word/phrase
        float delayPerDigit = message.Length > 0 ? (totalParentDuration / message.Length) : 0f;

        // 2. Instantiate child characters directly from the string
        for (int i = 0; i < message.Length; i++)
        {
            GameObject dGo = Instantiate(digitPrefab, group.transform);
            var tmp = dGo.GetComponentInChildren<TextMeshProUGUI>();

            if (tmp == null)
            {
                Debug.LogWarning("Digit prefab is missing a TextMeshProUGUI component!");
                continue;
            }

            tmp.text = message[i].ToString();
            tmp.color = color;

            // Configure and play animations on the child DigitBounce
            var bounce = dGo.GetComponentInChildren<DigitBounce>();

            if (bounce != null)
            {
                bounce.delayPerDigit = delayPerDigit;
                bounce.bounceScale = bounceScale;
                bounce.bounceHeight = bounceHeight;
                bounce.duration = totalParentDuration;
                bounce.Play(i, enterAnim);
            }
        }

        return (group, targetHoldDuration);
    }


    /// <summary>
    /// Colours are read from MasterSettings on every call, so settings changes apply to the next
    /// number shown; any unlisted type falls back to the "other" colour.
    /// </summary>
    private Color GetColorForType(BattleController.HitType type)
    {
        switch (type)
        {
            case BattleController.HitType.PHYSICAL:
                return MasterSettings.Instance.colorSettings.combatNumberPhysicalColor;
            case BattleController.HitType.HEAL:
                return MasterSettings.Instance.colorSettings.combatNumberHealColor;
            case BattleController.HitType.MISS:
                return MasterSettings.Instance.colorSettings.combatNumberMissColor;
            case BattleController.HitType.IMMUNE:
                return MasterSettings.Instance.colorSettings.combatNumberImmuneColor;
            case BattleController.HitType.MAGIC:
                return MasterSettings.Instance.colorSettings.combatNumberMagicColor;
            case BattleController.HitType.TRUE:
                return MasterSettings.Instance.colorSettings.combatNumberTrueDamageColor;
            default:
                return MasterSettings.Instance.colorSettings.combatNumberOtherColor;
        }
    }
}
