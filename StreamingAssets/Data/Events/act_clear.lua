-- The act's numbers, then the descent to the next act.
local function clock(seconds)
    local s = math.floor(seconds)
    local h, m = math.floor(s / 3600), math.floor(s / 60) % 60
    if h > 0 then return string.format("%d:%02d:%02d", h, m, s % 60) end
    return string.format("%d:%02d", m, s % 60)
end

return {
    getText = function(ev)
        return string.format("Act %d cleared!\nBattles won %d  EXP %d  JP %d  Gold %d  Time %s",
            GetCurrentAct(), GetRunStat("battles"), GetRunStat("exp"), GetRunStat("jp"), GetRunStat("gold"), clock(GetRunStat("time")))
    end,
    getOptions = function(ev)
        return {
            { text = "Descend to Act " .. (GetCurrentAct() + 1), onChoose = function(ev)
                AdvanceAct()
                coroutine.yield(ev:ShowResultText("The road winds down into Act " .. GetCurrentAct() .. "."))
            end }
        }
    end
}
