/*
 * Tracks a charging action; each Tick lowers its charge until it reaches zero or below and is
 * complete.
 */
using UnityEngine;

public class ChargingAction
{
    public ActionInstance action;
    public int currentCharge;
    public bool IsComplete => currentCharge <= 0;

    public void Tick(int amount)
    {
        currentCharge -= amount;
    }
}
