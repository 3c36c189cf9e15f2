-- A script for the content builder: it builds into hello.xnb and hello.lil.
local greeting = "hello"
return greeting .. " from " .. "XNua", 6 * 7
