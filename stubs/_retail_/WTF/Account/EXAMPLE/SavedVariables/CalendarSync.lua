-- Stand-in for the game's saved calendar data, so that WoWCalendarSync can run on this machine.
-- The number after the first dollar sign is the update marker, the JSON after the second the events:
-- 0 id, 1 title, 2 creator, 3 start, 6 invite status, 7 character. Raise the marker after an edit.
CalendarSyncData = "$1765728000$[[[[\"101\",\"Raid Night\",\"Thrall\",\"20261218T200000\",0,0,1,\"Jaina\"],[\"102\",\"Mythic Dungeon\",\"Rexxar\",\"20261219T190000\",0,0,6,\"Jaina\"]],[[\"103\",\"Guild Meeting\",\"Sylvanas\",\"20261221T210000\",0,0,0,\"Anduin\"]]]]$"
