-- Resting restores the whole party's HP and MP.
return {
    getOptions = function(ev)
        return {
            { text = "Rest", onChoose = function(ev)
                for _, member in ipairs(GetParty()) do
                    member:fullRestore()
                end
            end }
        }
    end
}
