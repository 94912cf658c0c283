-- A personality; its part in the story and the events is read off its id. It knows Mimic for good.
return {
    onApply = function(self)
        local member = self:getMember()
        if member then member:learnSigil("mimic") end
    end
}
