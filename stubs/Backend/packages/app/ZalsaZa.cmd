@echo off
rem Entry program of the "app" package served by the API stand-in.
echo ZalsaZa zostala zainstalowana i uruchomiona z %~dp0
pause
