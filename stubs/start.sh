#!/usr/bin/env bash
# Builds, starts the stand-in kiosk modules from stubs/run/ and runs MonitorModule in the foreground from its
# output folder with the stand-in device EchoDevice. Each stand-in prints to stubs/run/<Module>.log and sends
# the lines appended to stubs/run/<Module>.in, e.g.: echo "Monitor IsAlive" >> stubs/run/Middleware.in
# Stop the monitor with Ctrl+C, then the stand-ins with: pkill -f stubs/run/
set -e
cd "$(dirname "$0")/.."
dotnet build Kiosk.slnx -nologo -v q
out=src/MonitorModule/bin/Debug/net48
run=stubs/run
mkdir -p $run
cp stubs/EchoDevice/bin/Debug/net48/EchoDevice.dll stubs/EchoDevice/DeviceSetting.json $out/
cp stubs/KioskModule/bin/Debug/net48/*.dll $run/
for m in Middleware KioskUI UI KioskCommand MonitorModule KioskMonitor; do
  cp stubs/KioskModule/bin/Debug/net48/KioskModule.exe $run/$m.exe
  touch $run/$m.in
  tail -f $run/$m.in | mono $run/$m.exe requests > $run/$m.log 2>&1 &
done
sleep 5 # the stand-ins record their paths and status before the monitor's first check
cd $out
exec mono MonitorModule.exe "$@"
