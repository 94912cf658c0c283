/*
 * Shows text in a TextMeshPro component, either all at once or through a coroutine that reveals it
 * one visible character at a time, after passing it through the keyword popup and estimate
 * coloring step. DisplayText and DisplayTextImmediately both store the decorated text in
 * shownText, then either start typing or write it out directly. Update and CompleteImmediately
 * only raise a flag that the running coroutine checks on its next step to finish early. Font size
 * listeners hear about each write, and the optional animator starts once typing ends, whether
 * naturally or through that flag.
 */
using UnityEngine;
using TMPro;
using System.Collections;

public class AdvancedTextDisplayer : MonoBehaviour
{
    [Header("References")]
    [SerializeField] public TextMeshProUGUI textComponent;
    
    private string fullText;
    private string shownText;
    /// <summary>
    /// Handle to the running typing coroutine, kept so that a new display, ShowImmediately or Clear
    /// can stop it before writing text.
    /// </summary>
    private Coroutine typingCoroutine;
    private bool isTyping = false;
    /// <summary>
    /// Set by a click or CompleteImmediately, read once per character step, and reset whenever
    /// typing starts, text is shown directly or the display is cleared.
    /// </summary>
    private bool isInstantComplete = false;
    
    private AdvancedTextAnimator animator;

    [Header("Settings")]
    [SerializeField] private float charactersPerSecond = 50f;
    [SerializeField] private bool useInstantCompleteOnClick = true;

    public System.Action<float> OnFontSizeChanged;

    public string ShownText => shownText;

    public KeywordBoxStack KeywordBoxes { get; set; }

    // Gives this displayer its own keyword tooltip column on `sides`.
    // No-op if the displayer already has one.
    public void UseKeywordBoxes(
        float width, params KeywordBoxStack.Side[] sides)
    {
        if (KeywordBoxes == null)
        {
            KeywordBoxStack.ForDisplayer(this, width, sides);
        }
    }

    // When set, no keyword popups are shown for this displayer's text and any
    // showing ones are hidden.
    public bool SuppressKeywords { get; set; }

    // Opt-in coloring of damage estimates in the displayed text. Default off.
    public bool ColorEstimates { get; set; }

    // Layers the keyword popups and any estimate coloring over the displayed
    // text, so every path that shows the text handles them consistently. If
    // populating the popups fails, falls back to plain text.
    private string WithKeywords(string text)
    {
        if (KeywordBoxes != null)
        {
            if (SuppressKeywords)
            {
                KeywordBoxes.Hide();
                return text;
            }
            try
            {
                text = KeywordBoxes.ShowFor(text);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                // Hide has its own try so that a second failure cannot escape; text still holds
                // the undecorated input because ShowFor threw before assigning.
                try { KeywordBoxes.Hide(); } catch (System.Exception) { }
            }
        }
        // Coloring runs even when no keyword column exists, but is skipped while keywords are
        // suppressed.
        if (ColorEstimates && !SuppressKeywords)
        {
            text = KeywordGlossary.ColorEstimates(text, textComponent);
        }
        return text;
    }

    private void Awake()
    {
        // The animator is optional; a missing one simply means no animation.
        animator = GetComponent<AdvancedTextAnimator>();
    }

    private bool IsInstanceValid()
    {
        // Unity's overloaded equality reports a destroyed component as null, so this catches calls
        // made after destruction.
        if (this == null)
        {
            return false;
        }
        if (textComponent == null) {
            return false;
        }
        return true;
    }

    public void DisplayText(string text)
    {
        if (!IsInstanceValid()) return;

        fullText = text;
        shownText = WithKeywords(text);
        
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
        }

        if (!IsInstanceValid()) return;
        // Coroutines cannot be started on an inactive object, so inactive displayers get the full
        // text at once.
        if (!gameObject.activeInHierarchy)
        {
            ShowImmediately();
            return;
        }
        // A zero speed would make the per-character wait 1/0, which is infinite, so the text is
        // shown at once instead.
        if (Mathf.Approximately(charactersPerSecond, 0f))
        {
            ShowImmediately();
            return;
        }

        typingCoroutine = StartCoroutine(TypeTextCoroutine());
    }

    public void DisplayTextImmediately(string text)
    {
        if (!IsInstanceValid()) return;

        fullText = text;
        shownText = WithKeywords(text);
        
        ShowImmediately();
    }

    private void ShowImmediately()
    {
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        isTyping = false;
        isInstantComplete = false;
        
        textComponent.text = shownText;
        OnFontSizeChanged?.Invoke(textComponent.fontSize);
    }

    private IEnumerator TypeTextCoroutine()
    {
        if (!IsInstanceValid()) yield break;

        textComponent.text = "";
        isTyping = true;
        isInstantComplete = false;
        int charIndex = 0;
        
        RichTextHelper richText = new RichTextHelper(shownText);

        // Runs once per plain-text character, waiting 1/charactersPerSecond of real time per step,
        // so at the default 50 a 100-character text takes about 2 s, and it keeps going while
        // Time.timeScale is 0.
        while (charIndex < richText.plainText.Length)
        {
            if (!IsInstanceValid()) yield break;

            if (isInstantComplete)
            {
                textComponent.text = shownText;
                // break rather than yield break, so isTyping is still cleared and the animator
                // still starts.
                break;
            }

            // Pre-increment means the first step shows one character and the last step shows them
            // all.
            textComponent.text = richText.GetVisibleTextUpTo(++charIndex);
            OnFontSizeChanged?.Invoke(textComponent.fontSize);
            yield return new WaitForSecondsRealtime(1f / charactersPerSecond);
        }

        isTyping = false;
        
        animator?.BeginAnimating(textComponent);
    }
    
    private void Update()
    {
        if (!IsInstanceValid()) return;

        // Only a press made while typing counts; a click after the text is complete does nothing
        // here.
        if (useInstantCompleteOnClick && isTyping && CursorModeService.GetMouseButtonDown(0))
        {
            isInstantComplete = true;
        }
    }

    public void CompleteImmediately()
    {
        if (isTyping)
        {
            isInstantComplete = true;
        }
    }

    public void Clear()
    {
        if (!IsInstanceValid()) return;

        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        textComponent.text = "";
        isTyping = false;
        isInstantComplete = false;

        // Popups are hidden as well, since the text they describe is gone.
        KeywordBoxes?.Hide();
    }

    public float GetFontSize()
    {
        if (textComponent == null) return 0;
        return textComponent.fontSize;
    }

    public void SetFontSize(float size)
    {
        if (!IsInstanceValid()) return;
        // Auto sizing is turned off so that TextMeshPro does not overwrite the explicit size;
        // listeners are not notified here.
        textComponent.enableAutoSizing = false;
        textComponent.fontSize = size;
    }

    public bool IsTyping => isTyping;
}
