-- With all four shards held, the final boss's fall opens the Rift: the run is won either way,
-- and stepping through spends the shards for one more act.
return {
    getText = function(ev)
        return "THE RUN IS WON. The four shards hum together and the air splits open onto somewhere else."
    end,
    getOptions = function(ev)
        return {
            { text = "Step through", onChoose = function(ev)
                EnterRift()
                AdvanceAct()
                coroutine.yield(ev:ShowResultText("The shards crumble as you pass. The Rift closes behind you."))
            end }
        }
    end
}
