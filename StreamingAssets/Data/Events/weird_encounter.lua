-- The road bends somewhere strange: face what waits there (a weird fight of the act, fought as an
-- elite), or walk the other way.
local Fights = {
    { "eb_hippie_gang", "eb_town_strays" },
    { "eb_gallery", "eb_melting_clock" },
    { "eb_starmen", "eb_sphere" },
}

return {
    getOptions = function(ev)
        return {
            { text = "Face it", onChoose = function(ev)
                local act = Fights[math.min(GetCurrentAct(), #Fights)]
                ev:QueueFight(act[rng:nextInt(1, #act + 1)])
                coroutine.yield(ev:ShowResultText("The world swirls, and something steps out of it."))
            end },
            { text = "Walk the other way" }
        }
    end
}
