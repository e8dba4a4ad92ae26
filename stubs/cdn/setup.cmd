@echo off
rem Sample prerequisite of the BrivoTra sample config: it only shows its arguments.
echo %*
