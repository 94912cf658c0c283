/*
 * Plain record of one predicted battle event: the unit, its action or crowd-control status, and
 * ticks until it happens.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ForecastEvent
{
    public BattleUnit Unit;
    public ActionInstance Action;
    public bool IsChargeCompletion;
    public StatusInstance CrowdControlStatus;
    public int TicksUntilEvent;
}
