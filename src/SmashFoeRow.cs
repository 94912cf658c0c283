using TMPro;
using UnityEngine;

/// <summary>
/// A foe's readout under the SMASH HUD: its intent tab says what the charge bar's own caption
/// says, and the charge bar (its ring) stands only while the foe is up.
/// </summary>
public class SmashFoeRow : MonoBehaviour
{
    private BattleUnit unit;
    private GameObject charge;
    private TMP_Text caption;
    private TMP_Text tab;

    public void Bind(BattleUnit foe, GameObject chargeBar, TMP_Text ownCaption, TMP_Text intent)
    {
        unit = foe;
        charge = chargeBar;
        caption = ownCaption;
        tab = intent;
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (charge != null && unit != null && charge.activeSelf != unit.IsAlive()) charge.SetActive(unit.IsAlive());
        if (tab != null && caption != null && tab.text != caption.text) tab.text = caption.text;
    }
}
