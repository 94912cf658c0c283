-- One member bleeds into the bowl (a quarter of their HP) and learns a Sigil of their own job.
return {
    getOptions = function(ev)
        return {
            { text = "Make an offering", description = "One member gives a quarter of their HP and learns a Sigil of their job.",
              onChoose = function(ev)
                local member = coroutine.yield(ev:ChooseUnit("Who bleeds into the bowl?", GetParty()))
                if not member then return end
                member:setCurrHP(math.max(1, member:getCurrHP() - math.floor(member:getFinalStat("maxhp") / 4)))
                local sigils = member:getRandomSigilsForJob(member:getCurrentJob(), 3)
                if #sigils == 0 then
                    coroutine.yield(ev:ShowResultText("The bowl drinks, and nothing answers."))
                    return
                end
                local pick = coroutine.yield(ev:ChooseSigil("The shrine offers a lesson.", sigils, member))
                member:learnSigil(sigils[pick])
                coroutine.yield(ev:ShowResultText(member:getName() .. " learns " .. GetSigilDisplayName(sigils[pick]) .. "."))
            end },
            { text = "Leave" }
        }
    end
}
