-- Two choices: take the offering, or leave it be.
return {
    getOptions = function(ev)
        return {
            { text = "Take 10 gold", onChoose = function(ev) AddGold(10) end },
            { text = "Leave" }
        }
    end
}
