-- The battle side of the Ascension layers: Fury on every foe, and a Champion trait on elites
-- and bosses, but for the Rift's (act 4) own fights. A burning elite's foes all Burn.
local championTraits = { "asc_vengeful", "asc_spellward", "asc_ironclad", "asc_mana_thief", "resist", "asc_regenerating" }

return {
    onBattleStart = function(f)
        local kind = GetEncounterKind()
        local foes = f:GetLivingEnemies()
        for i = 0, foes.Count - 1 do
            local foe = foes[i]
            if IsBurningFight() then
                coroutine.yield(f:applyStatus("rift_burning", foe, foe, nil, true))
            end
            if AscensionHas("battle_fury") then
                local most = 7
                if kind == "elite" and AscensionHas("furious_elites") then most = 9 end
                if kind == "boss" and AscensionHas("furious_bosses") then most = 12 end
                coroutine.yield(f:applyStatus("asc_fury", foe, foe, rng:nextInt(1, most + 1), true))
            end
            if kind ~= "normal" and AscensionHas("champions") and GetCurrentAct() ~= 4 then
                local trait = championTraits[rng:nextInt(1, #championTraits + 1)]
                coroutine.yield(f:applyStatus(trait, foe, foe, nil, true))
            end
        end
    end
}
