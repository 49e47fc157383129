@echo off
rem Installs the downloaded update quietly, then starts Path Recorder again.
rem %1: the folder of PathRecorder.exe, %2: its file name (as the update passes them).
set MSI=%ProgramData%\OBRIREX Mars\Path Recorder\Update\PathRecorderInstaller.msi
rem Gives the running program time to exit before its files are replaced.
timeout /t 3 /nobreak >nul
msiexec /i "%MSI%" /quiet /norestart
start "" /d "%~1" "%~1\%~2"
