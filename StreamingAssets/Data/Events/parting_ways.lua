-- Two choices: share some coin for the traveller's road, or wave them off.
return {
    getOptions = function(ev)
        return {
            { text = "Give 5 gold for the road", onChoose = function(ev) AddGold(-5) end },
            { text = "Wave them off" }
        }
    end
}
