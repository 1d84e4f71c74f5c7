@echo off
echo Codex stand-in application: the bootstrapper started it.
timeout /t 60
