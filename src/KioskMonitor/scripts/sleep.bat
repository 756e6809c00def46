@echo off
rem KIOSK_SLEEP: put the machine to sleep
rundll32.exe powrprof.dll,SetSuspendState 0,1,0
