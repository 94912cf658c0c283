-- A member who mastered a job takes up another: the new one, marked NEW, or one they already have.
return {
    getText = function(ev)
        local member = GetJobMasteryMember()
        local name = member and member:getName() or "Someone"
        return name .. " has mastered their job and carries its strength on. Which job next?"
    end,
    getOptions = function(ev)
        local options = {}
        for _, choice in ipairs(GetJobMasteryChoices()) do
            local id = choice.id
            -- The new job heads the list.
            table.insert(options, choice.isNew and 1 or #options + 1,
                { text = choice.isNew and (choice.name .. " NEW") or choice.name, job = id,
                  onChoose = function(ev) TakeUpMasteryJob(id) end })
        end
        return options
    end
}
