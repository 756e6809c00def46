@echo off
rem KIOSK_WAKE: the task wakes the machine (WakeToRun); nothing more to do
exit /b 0
