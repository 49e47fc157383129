@echo off
rem Installs the downloaded update quietly, then starts Path Recorder again.
rem %1: the folder of PathRecorder.exe, %2: its file name (as the update passes them).
set MSI=%ProgramData%\OBRIREX Mars\Path Recorder\Update\PathRecorderInstaller.msi
rem Ends the running program, so its files can be replaced.
taskkill /f /im "%~2" >nul 2>&1
timeout /t 2 /nobreak >nul
msiexec /i "%MSI%" /quiet /norestart
start "" /d "%~1" "%~1\%~2"
