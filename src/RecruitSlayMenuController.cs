/*
 * Drives one recruit offer panel: it shows a candidate, waits for the panel's recruit or exit
 * button, hides the panel and reports the choice through a stored callback. Awake wires the
 * panel's two click events to AcceptRecruit and HideRecruit and turns off the scaler's
 * show-on-awake, and Start hides the panel at once unless ShowRecruit already ran. The pending
 * callback is taken and cleared before hiding and invoked afterwards, so it runs at most once per
 * show, and a click while hidden does nothing.
 */
using System;
using UnityEngine;

public class RecruitSlayMenuController : MonoBehaviour
{
    [SerializeField]
    private RecruitSlayMenu recruitMenu;

    private SmoothScaler scaler;
    private PartyMember previewMember;
    private bool isShowing;
    private Action<bool> pendingDecision;

    public bool IsShowing => isShowing;
    public RecruitSlayMenu Menu => recruitMenu;

    private void Awake()
    {
        if (recruitMenu == null)
        {
            // Falls back to a panel among the children, inactive ones included, when none is
            // assigned in the inspector.
            recruitMenu = GetComponentInChildren<RecruitSlayMenu>(true);
        }

        if (recruitMenu != null)
        {
            scaler = recruitMenu.GetComponent<SmoothScaler>();
            if (scaler != null)
            {
                scaler.ShowOnAwake = false;
                scaler.ManageCanvasGroup = false;
            }

            recruitMenu.RecruitClicked += AcceptRecruit;
            recruitMenu.ExitClicked += HideRecruit;
        }
        else
        {
            Debug.LogWarning("[RecruitSlayMenuController] RecruitSlayMenu reference not assigned.");
        }
    }

    private void OnDestroy()
    {
        if (recruitMenu != null)
        {
            // Unsubscribing keeps later clicks on the panel from calling into this destroyed
            // controller.
            recruitMenu.RecruitClicked -= AcceptRecruit;
            recruitMenu.ExitClicked -= HideRecruit;
        }
    }

    private void Start()
    {
        if (!isShowing)
        {
            HideRecruitImmediate();
        }
    }

    /// <summary>
    /// The idle state: hidden, preview and callback cleared, object deactivated. A pending callback
    /// is dropped without being invoked.
    /// </summary>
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

    /// <summary>
    /// Shows one recruit and reports only that player's choice. The menu never changes the
    /// current map/slay state because a slay may contain more than one recruit.
    /// </summary>
    public void ShowRecruit(PartyMember recruit, Action<bool> onDecision)
    {
        if (recruitMenu == null || recruit == null)
        {
            return;
        }

        // The panel shows the member returned by RecruitOffers.Preview, not the recruit passed in;
        // the previous preview is handed to that call.
        previewMember = RecruitOffers.Preview(recruit, previewMember);
        // A new show replaces any earlier callback without invoking it.
        pendingDecision = onDecision;

        // HideRecruitImmediate leaves the panel deactivated, so it has to be reactivated before it
        // is filled and scaled in.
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

        previewMember = null;
        isShowing = false;
        // Do not disable it here: a caller may be firing RecruitClicked, and a disabled source
        // silently stops that event. HideRecruitImmediate owns the idle disabled state.
    }

    private void ResolveDecision(bool accepted)
    {
        // Ignored when nothing is showing, so a second click after a decision reports nothing.
        if (!isShowing)
        {
            return;
        }

        // Taken and cleared before the callback runs, so a callback that opens a new offer on this
        // controller keeps its fresh pendingDecision.
        Action<bool> callback = pendingDecision;
        pendingDecision = null;

        HideRecruitInternal();

        // The menu may be open with no callback; then the decision is simply dropped.
        callback?.Invoke(accepted);
    }

    /// <summary>
    /// The exit path, wired to ExitClicked: same sequence as ResolveDecision, but it always reports
    /// false.
    /// </summary>
    public void HideRecruit()
    {
        if (!isShowing || recruitMenu == null)
        {
            return;
        }

        Action<bool> callback = pendingDecision;
        pendingDecision = null;
        HideRecruitInternal();
        callback?.Invoke(false);
    }

    public void AcceptRecruit()
    {
        ResolveDecision(true);
    }
}
