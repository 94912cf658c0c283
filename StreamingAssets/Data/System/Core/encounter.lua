-- Battle talk for fight scripts: dialogue lines that hold the fight until they close, and
-- barks that don't. A line is { unit, text, opts }; opts may hold name, auto, duration, delay.
local encounter = {}

-- One line that waits until it is dismissed (or closes by itself after opts.auto seconds).
function encounter.talk(unit, text, opts)
    if unit == nil then return end
    unit:talkBlocking(text, opts)
end

-- A conversation: each line in turn, each waiting on the last.
function encounter.dialogue(lines)
    for _, line in ipairs(lines) do
        encounter.talk(line[1], line[2], line[3])
    end
end

-- A bubble that doesn't hold the fight; returns how long it shows.
function encounter.bark(unit, text, opts)
    if unit == nil then return 0 end
    return unit:bark(text, opts)
end

-- Barks one after another; returns how long they show in all. A bark goes on the first frame
-- past its length, up to a frame (a third of a second at most) late, so the next waits that beat.
local chatterBeat = 1 / 3
function encounter.chatter(lines)
    local total = 0
    for i, line in ipairs(lines) do
        local opts = {}
        for k, v in pairs(line[3] or {}) do opts[k] = v end
        opts.delay = (opts.delay or 0) + total + (i > 1 and chatterBeat or 0)
        -- A bark's length counts its delay, so it is the new total.
        total = math.max(total, encounter.bark(line[1], line[2], opts))
    end
    return total
end

return encounter
