-- Forbidden Library: a plain row, a row for a Wizard, and a way out.
local gates = require("gates")

return {
    condition = function(ev) return gates.withJob("wizard") ~= nil end,
    getOptions = function(ev)
        local options = { { text = "Browse the open shelves", onChoose = function(ev) gates.outcome(ev, { result = "Mostly recipes. Nothing useful." }) end } }
        gates.jobRow(options, "wizard", "reads a chained book aloud", { onChoose = function(ev)
            local teacher = gates.withJob("wizard")
            local pupil = coroutine.yield(ev:ChooseUnit("Who listens?", gates.others(teacher)))
            local sigils = pupil and pupil:getUnknownSigilsFrom(teacher) or {}
            if #sigils == 0 then coroutine.yield(ev:ShowResultText("There is nothing left to pass on.")) return end
            local pick = coroutine.yield(ev:ChooseSigil("Which lesson?", sigils, pupil))
            pupil:learnSigil(sigils[pick])
            coroutine.yield(ev:ShowResultText(pupil:getName() .. " learns " .. GetSigilDisplayName(sigils[pick]) .. "."))
        end })
        table.insert(options, { text = "Leave the books" })
        return options
    end
}
