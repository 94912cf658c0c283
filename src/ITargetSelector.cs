using System;
using System.Collections.Generic;

/// <summary>
/// The target cursor the battle aims an action with: on screen (<see cref="ActorTargetSelector"/>)
/// or driven by code (<see cref="HeadlessTargetSelector"/>). The controller begins a selection over
/// the candidates and hears back through the hover and confirm callbacks.
/// </summary>
public interface ITargetSelector
{
    bool IsSelecting { get; }
    IReadOnlyList<BattleUnit> Candidates { get; }
    BattleUnit CurrentHoveredUnit { get; }

    void Begin(List<BattleUnit> availableTargets, Action<BattleUnit> onHoverChanged, Action<BattleUnit> onTargetConfirmed);
    void End();
    void ClearCallbacks();
    void SelectIndex(int index);
    void RefreshCurrentHover();
    void ConfirmSelection(BattleUnit unit);
}
