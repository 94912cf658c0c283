/*
 * A single shared instance shows a preview copy of a recruit in the recruit menu, waits for
 * confirm or cancel input, and reports the choice through a one-shot callback. Awake locates the
 * menu and its scaler, and Start hides them. ShowRecruit copies the recruit into the preview,
 * opens the menu and stores the callback. Update polls input each frame: confirm goes to
 * ResolveDecision(true), while cancel or right-click goes to HideRecruit, which reports false.
 */
using System;
using UnityEngine;

/// <summary>
/// Coordinates recruit overlay interactions through SmoothScaler.
/// </summary>
public class RecruitMenuController : MonoBehaviour
{
    /// <summary>
    /// When left unassigned, Awake searches the scene for it, including inactive objects.
    /// </summary>
    [SerializeField] private RecruitMenu recruitMenu;

    private SmoothScaler scaler;
    private PartyMember previewMember;
    private bool isShowing;
    /// <summary>
    /// Callback for the current showing; it is cleared before being invoked, so it runs at most
    /// once per showing.
    /// </summary>
    private Action<bool> pendingDecision;
    /// <summary>
    /// ShowRecruit sets this so Update ignores the frame that opened the menu, and the press that
    /// opened it cannot also confirm it.
    /// </summary>
    private bool inputConsumedThisFrame;
    private bool hasFieldMenuState;
    private bool previousFieldMenuReadOnly;

    public static RecruitMenuController Instance { get; private set; }

    public bool IsShowing => isShowing;

    private void Awake()
    {
        // A later duplicate destroys its own game object, and the first instance stays as
        // Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (recruitMenu == null)
        {
            recruitMenu = FindObjectOfType<RecruitMenu>(true);
        }

        if (recruitMenu != null)
        {
            scaler = recruitMenu.GetComponent<SmoothScaler>();
            if (scaler != null)
            {
                // The scaler neither shows itself on awake nor manages the canvas group; it
                // appears only when ShowRecruit calls Show.
                scaler.ShowOnAwake = false;
                scaler.ManageCanvasGroup = false;
            }
        }
        else
        {
            Debug.LogWarning("[RecruitMenuController] RecruitMenu reference not assigned.");
        }
    }

    private void Start()
    {
        HideRecruitImmediate();
    }

    private void HideRecruitImmediate()
    {
        if (recruitMenu == null)
        {
            return;
        }

        recruitMenu.HideImmediate();
        previewMember = null;
        isShowing = false;
        pendingDecision = null;
        hasFieldMenuState = false;

        // The scaler is hidden only while the menu is active in the hierarchy, before the object
        // is deactivated below.
        if (scaler != null && recruitMenu.gameObject.activeInHierarchy)
        {
            scaler.Hide();
        }

        recruitMenu.gameObject.SetActive(false);
    }

    public void ShowRecruit(PartyMember recruit)
    {
        ShowRecruit(recruit, null);
    }

    public void ShowRecruit(PartyMember recruit, Action<bool> onDecision)
    {
        if (recruitMenu == null || recruit == null)
        {
            return;
        }

        RecruitSummaryMenu.Instance?.Hide();

        // The preview is a separate PartyMember, so stat initialization runs on the copy and not
        // on the recruit. Hiding sets it to null, so each new showing creates a fresh one.
        if (previewMember == null)
        {
            previewMember = new PartyMember();
        }

        recruit.CopyTo(previewMember);
        previewMember.InitializeStats();
        previewMember.RecalculateDerivedStats();

        // Calling ShowRecruit again while showing replaces the previous callback without invoking
        // it.
        pendingDecision = onDecision;

        if (FieldMenu.Instance != null)
        {
            hasFieldMenuState = true;
        }
        else
        {
            hasFieldMenuState = false;
        }

        if (!recruitMenu.gameObject.activeSelf)
        {
            recruitMenu.gameObject.SetActive(true);
        }

        recruitMenu.ShowRecruit(previewMember);

        if (scaler != null)
        {
            scaler.Show();
        }

        isShowing = true;
        inputConsumedThisFrame = true;
    }

    private void HideRecruitInternal()
    {
        if (recruitMenu == null)
        {
            return;
        }

        recruitMenu.Hide();

        if (scaler != null)
        {
            scaler.Hide();
        }

        hasFieldMenuState = false;
        previewMember = null;
        isShowing = false;
        inputConsumedThisFrame = false;
    }

    private void ResolveDecision(bool accepted)
    {
        if (!isShowing)
        {
            return;
        }

        // Hiding runs before the callback, so the callback sees the menu closed and can open
        // another recruit.
        Action<bool> callback = pendingDecision;
        pendingDecision = null;
        HideRecruitInternal();
        callback?.Invoke(accepted);
    }

    public void HideRecruit()
    {
        if (!isShowing || recruitMenu == null)
        {
            return;
        }

        Action<bool> callback = pendingDecision;
        pendingDecision = null;
        HideRecruitInternal();
        // Dismissing without accepting always reports false, whether it comes from input or from
        // an outside call.
        callback?.Invoke(false);
    }

    public void AcceptRecruit()
    {
        ResolveDecision(true);
    }

    private void Update()
    {
        if (!isShowing)
        {
            return;
        }

        if (inputConsumedThisFrame)
        {
            inputConsumedThisFrame = false;
            return;
        }

        bool confirmPressed = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        bool cancelPressed = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);

        if (!cancelPressed && CursorModeService.GetMouseButtonDown(1))
        {
            if (!TutorialTips.BlocksInput)
            {
                cancelPressed = true;
            }
        }

        // Confirm is checked first, so if confirm and cancel arrive in the same frame, the recruit
        // is accepted.
        if (confirmPressed)
        {
            ResolveDecision(true);
            return;
        }

        if (cancelPressed)
        {
            UiSounds.Cancel();
            HideRecruit();
        }
    }
}
