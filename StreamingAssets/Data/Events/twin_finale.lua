-- Ascension's twin finale: a second boss follows the first, fought as the event closes.
return {
    getText = function(ev)
        return "The last foe falls, and " .. (GetTwinFinaleBossName() or "another") .. " steps over it. The run isn't won yet."
    end,
    getOptions = function(ev)
        return { { text = "Fight on" } }
    end
}
