-- The Deserter: a plain row, a row for a Warrior, and a way out.
local gates = require("gates")

return {
    condition = function(ev) return gates.withJob("warrior") ~= nil end,
    getOptions = function(ev)
        local options = { { text = "Share your rations", onChoose = function(ev) gates.outcome(ev, { hp = -0.05, result = "He eats like a wolf and thanks you twice." }) end } }
        gates.jobRow(options, "warrior", "trades drills with him", { onChoose = function(ev)
            local teacher = gates.withJob("warrior")
            local pupil = coroutine.yield(ev:ChooseUnit("Who listens?", gates.others(teacher)))
            local sigils = pupil and pupil:getUnknownSigilsFrom(teacher) or {}
            if #sigils == 0 then coroutine.yield(ev:ShowResultText("There is nothing left to pass on.")) return end
            local pick = coroutine.yield(ev:ChooseSigil("Which lesson?", sigils, pupil))
            pupil:learnSigil(sigils[pick])
            coroutine.yield(ev:ShowResultText(pupil:getName() .. " learns " .. GetSigilDisplayName(sigils[pick]) .. "."))
        end })
        table.insert(options, { text = "Leave him be" })
        return options
    end
}
