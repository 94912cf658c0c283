-- The boots come with three charges, once, when first worn; a hop off the paths spends one.
-- The flag is a number, as the run save keeps only numeric expedition vars.
return {
    onApply = function(self)
        if self:GetExpeditionVar("winged_boots_granted") ~= 1 then
            self:SetExpeditionVar("winged_boots_granted", 1)
            self:SetExpeditionVar("winged_boots_charges", 3)
        end
    end
}
