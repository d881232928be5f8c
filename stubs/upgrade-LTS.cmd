@echo off
rem Stand-in for the panel's bin\upgrade-LTS.cmd, written only from what MainWindow.xaml.cs calls:
rem upgrade-LTS.cmd "<zip>" "<launcher exe>", started in bin\ right before the launcher kills itself.
rem Waits for the launcher to exit, extracts the zip over the launcher's folder and starts it again.
timeout /t 3 /nobreak >nul
tar -xf "%~1" -C "%~dp0.."
start "" "%~2"
