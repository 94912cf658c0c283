-- The chest holds a potion.
return {
    getOptions = function(ev)
        return {
            { text = "Open it", onChoose = function(ev) AddItem("consumable:potion", 1) end }
        }
    end
}
