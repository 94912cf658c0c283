-- The boots come with three charges, once, when first worn; a hop off the paths spends one.
return {
    onApply = function(self)
        if self:GetExpeditionVar("winged_boots_granted") ~= true then
            self:SetExpeditionVar("winged_boots_granted", true)
            self:SetExpeditionVar("winged_boots_charges", 3)
        end
    end
}
