/*
 * Singleton dialogue panel that types out a message and spawns one button per option, tracking a
 * selected index shared by keyboard navigation, mouse hover and clicks. Choosing an option, or
 * advancing a dialogue without options (reported as -1), hides the box and then invokes the
 * caller's callback. The last chosen index carries over into the next dialogue, clamped to its
 * option count. Mouse hover only drives selection after the mouse has actually moved, so a cursor
 * resting over a fresh button does not override keyboard selection.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DialogueBox : MonoBehaviour
{
    [SerializeField] private AdvancedTextDisplayer textDisplayer;
    [SerializeField] private Transform optionsParent;
    [SerializeField] private Button optionButtonPrefab;
    private readonly List<Button> spawnedButtons = new List<Button>();
    private readonly List<DialogueOptionEntry> optionEntries = new List<DialogueOptionEntry>();
    private SmoothScaler scaler;

    private Action<int> callback;
    private int currentIndex;
    /// <summary>
    /// Index to preselect when the next set of options is built; it survives ClearButtons only
    /// because ShowDialogue saves and restores it.
    /// </summary>
    private int lastSelectedIndex;
    /// <summary>
    /// False until the mouse moves after a dialogue opens or after keyboard input; HoverIndex
    /// ignores pointer hovers while it is false.
    /// </summary>
    private bool allowMouseHover;
    private Vector3 lastMousePos;

    public static DialogueBox Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        scaler = GetComponent<SmoothScaler>();
        lastMousePos = Input.mousePosition;
        Hide();
    }

    public void ShowDialogue(string text, List<string> options, Action<int> onSelect)
    {
        callback = onSelect;

        if (scaler != null)
            scaler.Show();
        else
            gameObject.SetActive(true);

        if (textDisplayer != null)
            textDisplayer.DisplayText(text);

        // ClearButtons overwrites lastSelectedIndex with currentIndex, which Hide has already
        // reset to 0. Example: choosing option 2 leaves lastSelectedIndex 2; the next ClearButtons
        // would set it to 0, so it is saved here and restored below.
        int restoreIndex = lastSelectedIndex;

        ClearButtons();
        lastSelectedIndex = restoreIndex;
        allowMouseHover = false;
        lastMousePos = Input.mousePosition;

        if (options != null && optionButtonPrefab != null)
        {
            for (int i = 0; i < options.Count; i++)
            {
                Button btn = Instantiate(optionButtonPrefab, optionsParent);

                var label = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null)
                    label.text = options[i];

                // Copied into a per-iteration local so each listener captures its own index rather
                // than the shared loop variable.
                int idx = i;
                btn.onClick.AddListener(() => OnOption(idx));

                DialogueOptionEntry entry = btn.gameObject.GetComponent<DialogueOptionEntry>();
                if (entry == null)
                    entry = btn.gameObject.AddComponent<DialogueOptionEntry>();
                // Lets the entry report its own index to HoverIndex when the pointer enters it.
                entry.Index = i;

                spawnedButtons.Add(btn);
                optionEntries.Add(entry);
            }

            InitializeOptions();
        }
    }

    public void Hide()
    {
        if (scaler != null)
            scaler.Hide();
        else
            gameObject.SetActive(false);

        RecruitSummaryMenu.Instance?.Hide();

        ClearButtons();
        allowMouseHover = false;
        BattleFingersManager.Instance?.ClearAllFingers();
        textDisplayer?.Clear();
        callback = null;
    }

    private void OnOption(int index)
    {
        currentIndex = index;
        lastSelectedIndex = index;
        // The callback is copied first because Hide nulls it; invoking after Hide lets the
        // callback open a new dialogue without that dialogue being hidden or having its callback
        // cleared.
        Action<int> cb = callback;
        Hide();
        cb?.Invoke(index);
    }

    private void HandleOptionInput()
    {
        bool left  = NavigationInputHelper.IsDirectionPressed(KeyBindingManager.GameAction.NavigateLeft,  Vector2.left);
        bool right = NavigationInputHelper.IsDirectionPressed(KeyBindingManager.GameAction.NavigateRight, Vector2.right);
        bool confirm = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        bool cancel  = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);

        // If typing is still in progress, consume the confirm/cancel to complete text instead.
        if (textDisplayer != null && textDisplayer.IsTyping)
        {
            // While text is still typing, confirm or cancel only finishes the text, so a single
            // press can't both skip typing and pick an option.
            if (confirm || cancel)
            {
                textDisplayer.CompleteImmediately();
                return;
            }

            // Allow navigation during typing
            if (left)
            {
                allowMouseHover = false;
                // Adding Count before the modulo keeps the result non-negative: with 3 options and
                // index 0, (0 - 1 + 3) % 3 = 2.
                SelectIndex((currentIndex - 1 + optionEntries.Count) % optionEntries.Count);
                return;
            }
            if (right)
            {
                allowMouseHover = false;
                SelectIndex((currentIndex + 1) % optionEntries.Count);
                return;
            }
            return;
        }

        if (optionEntries.Count == 0) return;

        // Left selects the previous option, right the next; both wrap around.
        if (left)
        {
            allowMouseHover = false;
            SelectIndex((currentIndex - 1 + optionEntries.Count) % optionEntries.Count);
        }
        else if (right)
        {
            allowMouseHover = false;
            SelectIndex((currentIndex + 1) % optionEntries.Count);
        }

        // Evaluated after navigation, so a frame that has both a direction and confirm confirms
        // the newly selected option.
        if (confirm)
        {
            allowMouseHover = false;
            OnOption(currentIndex);
        }
    }

    public void SelectIndex(int index)
    {
        // Out-of-range indices and the already-selected index are ignored, so re-hovering the
        // current option doesn't unhover and rehover it.
        if (index < 0 || index >= optionEntries.Count || index == currentIndex)
            return;

        optionEntries[currentIndex].OnUnhovered();
        currentIndex = index;
        optionEntries[currentIndex].OnHovered();
    }

    public void HoverIndex(int index)
    {
        if (!allowMouseHover) return;
        SelectIndex(index);
    }

    private void Update()
    {
        if (!gameObject.activeInHierarchy)
            return;

        // Any mouse movement since the previous frame re-enables mouse hover; keyboard navigation
        // turns it off again.
        if (!allowMouseHover && Input.mousePosition != lastMousePos)
            allowMouseHover = true;
        lastMousePos = Input.mousePosition;

        // If options exist, route navigation and confirm.
        if (spawnedButtons.Count > 0)
        {
            HandleOptionInput();
            return;
        }

        // No options: any confirm / click / cancel still advances the dialogue,
        // or first completes a typing message in one go.
        bool click = CursorModeService.GetMouseButtonDown(0);
        bool confirm = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        bool cancel = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        // Click, confirm and cancel all count as advancing when there are no options.
        bool advance = click || confirm || cancel;

        if (textDisplayer != null && textDisplayer.IsTyping)
        {
            if (advance)
                textDisplayer.CompleteImmediately();
            return;
        }

        if (advance)
        {
            Action<int> cb = callback;
            Hide();
            // A dialogue without options reports -1 to its callback.
            cb?.Invoke(-1);
        }
    }

    private void ClearButtons()
    {
        foreach (Button btn in spawnedButtons)
            Destroy(btn.gameObject);

        spawnedButtons.Clear();
        optionEntries.Clear();

        // Records the outgoing selection before the index resets to 0 for the next set of buttons.
        lastSelectedIndex = currentIndex;
        currentIndex = 0;
    }

    private void InitializeOptions()
    {
        if (optionEntries.Count > 0)
        {
            // Clamping keeps a carried-over index valid: a last choice of 2 followed by a dialogue
            // with 2 options preselects index 1.
            currentIndex = Mathf.Clamp(lastSelectedIndex, 0, optionEntries.Count - 1);
            optionEntries[currentIndex]?.OnHovered();
        }

        lastMousePos = Input.mousePosition;
    }
}
