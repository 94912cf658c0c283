-- A paid lesson in one's own job; a Monk can spar with her for a Sigil of any job instead.
local Price = 50

local function monk()
    for _, member in ipairs(GetParty()) do
        if member:getCurrentJob() == "monk" then return member end
    end
end

local function teach(ev, member, sigils)
    if #sigils == 0 then
        coroutine.yield(ev:ShowResultText("\"You already know all I could show you.\""))
        return
    end
    local pick = coroutine.yield(ev:ChooseSigil("Which lesson?", sigils, member))
    member:learnSigil(sigils[pick])
    coroutine.yield(ev:ShowResultText(member:getName() .. " learns " .. GetSigilDisplayName(sigils[pick]) .. "."))
end

return {
    getOptions = function(ev)
        local options = {}
        local m = monk()
        if m then
            table.insert(options, { text = "[Monk] " .. m:getName() .. " spars with the mentor",
                description = "Learn a Sigil of any job, free.",
                onChoose = function(ev)
                    local sigils = {}
                    for _, job in ipairs(GetAllJobIds()) do
                        for _, id in ipairs(m:getRandomSigilsForJob(job, 3)) do
                            if #sigils < 3 then table.insert(sigils, id) end
                        end
                    end
                    teach(ev, m, sigils)
                end })
        end
        table.insert(options, { text = "Pay for a lesson (" .. Price .. " gold)",
            description = "One member learns a Sigil of their own job.",
            condition = function(ev) return GetGold() >= Price end,
            onChoose = function(ev)
                local member = coroutine.yield(ev:ChooseUnit("Who takes the lesson?", GetParty()))
                if not member then return end
                AddGold(-Price)
                teach(ev, member, member:getRandomSigilsForJob(member:getCurrentJob(), 3))
            end })
        table.insert(options, { text = "Walk on" })
        return options
    end
}
