-- A foe's strike at the bearer reaches the one that guarded it while that one stands
-- (BattleUnit.GetAttackTargetUnit).
return {}
