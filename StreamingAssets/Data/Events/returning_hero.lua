-- A member banked earlier for a return walks back into the party.
return {
    getOptions = function(ev)
        return {
            { text = "Welcome them back", onChoose = function(ev)
                local member = ev:ReclaimReturningMember()
                if member then
                    coroutine.yield(ev:ShowResultText(member:getName() .. " rejoins the party."))
                end
            end }
        }
    end
}
