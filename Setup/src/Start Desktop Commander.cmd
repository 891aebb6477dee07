@echo off
call "%LOCALAPPDATA%\Programs\nodejs\desktop-commander.cmd" remote
