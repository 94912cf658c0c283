-- Resting restores the whole party's HP and MP; where the inn's jobs are open, jobs can be changed.
return {
    getOptions = function(ev)
        return {
            { text = "Rest", onChoose = function(ev)
                for _, member in ipairs(GetParty()) do
                    member:fullRestore()
                end
            end },
            { text = "Change jobs", condition = function(ev) return InnJobsOpen() end,
              onChoose = function(ev) coroutine.yield(ev:OpenJobSwitch()) end }
        }
    end
}
