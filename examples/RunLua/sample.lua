-- Squares, a closure counter and a table walk.
local function square(x) return x * x end
for i = 1, 3 do print(i .. " squared is " .. square(i)) end

local function counter()
  local n = 0
  return function() n = n + 1; return n end
end
local c = counter()
c(); c()
print("counted " .. c())

local fruit = { "apple", "pear", colour = "green" }
for k, v in fruit do print(k .. " = " .. v) end
print(fruit.colour)
