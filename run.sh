#!/bin/sh
# Builds and starts the program under Mono with the Windows stand-ins of stubs/: System.Management
# from stubs first, WMI_DATA and POWERCFG_REPORT defaulting to the samples there, and stubs/ as the
# current folder, where BatteryReader finds powercfg.exe. Arguments pass through to the program.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src/NewBattery" -c Release -nologo -v q -clp:NoSummary >&2
dotnet build "$here/stubs/System.Management" -c Release -nologo -v q -clp:NoSummary >&2
export MONO_PATH="$here/stubs/System.Management/bin/Release/net48${MONO_PATH:+:$MONO_PATH}"
export WMI_DATA="$(realpath -m "${WMI_DATA:-$here/stubs/wmi.xml}")"
export POWERCFG_REPORT="$(realpath -m "${POWERCFG_REPORT:-$here/stubs/batteryreport.xml}")"
# The program runs from stubs/, so the --export folder is made absolute first.
prev=
for a in "$@"; do
    shift
    if [ "$prev" = "--export" ]; then a=$(realpath -m -- "$a"); fi
    set -- "$@" "$a"
    prev=$a
done
cd "$here/stubs"
exec mono "$here/src/NewBattery/bin/Release/net48/NewBattery.exe" "$@"
