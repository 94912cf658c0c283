-- The chest holds a potion, and, while the story is on, the next document for the archive.
return {
    getOptions = function(ev)
        return {
            { text = "Open it", onChoose = function(ev)
                AddItem("consumable:potion", 1)
                coroutine.yield(ev:ShowResultText("You find a Potion."))
                local doc = FindDocument()
                if doc then
                    coroutine.yield(ev:ChooseOption(DocumentFoundText(doc), { { text = DocumentTitle(doc), description = DocumentBody(doc) } }))
                    GiveDocument(doc)
                end
            end }
        }
    end
}
