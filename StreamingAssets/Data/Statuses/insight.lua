-- Its turns are a store of MP: MP costs come out of it first, one turn per MP, and the
-- rest out of MP. It doesn't wear off with time.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("canPayCost")
        self:registerHook("onSpendResource")
    end,
    canPayCost = function(unit, action, resource, cost, self, canPay)
        if resource ~= "mp" then return canPay end
        return canPay or unit:getMP() + self:getRemainingTurns() >= cost
    end,
    onSpendResource = function(unit, action, resource, cost, self)
        if resource ~= "mp" then return cost end
        local covered = math.min(self:getRemainingTurns(), cost)
        self:setRemainingTurns(self:getRemainingTurns() - covered)
        if self:getRemainingTurns() <= 0 then unit:removeStatus("insight") end
        return cost - covered
    end
}
