-- Moves the run on to the next act.
return {
    getOptions = function(ev)
        return {
            { text = "Onward", onChoose = function(ev) AdvanceAct() end }
        }
    end
}
