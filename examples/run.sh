#!/usr/bin/env bash
# Runs the example on stand-in hardware: a programming adapter with its loopback plug and an encoder of
# each family (FTD2XX_DEVICES), with the stand-in time service on loopback.
# Usage: bash examples/run.sh ELREVAN1131|ELREVAN1333|ELREVAN20|ELREVAN2123|ELREVAN22|ELREVAN2425
set -e
cd "$(dirname "$0")/.."
dotnet build PriveTix.sln -nologo -v q > /dev/null
mono stubs/TimeServer/bin/Debug/net48/TimeServer.exe 8013 > /dev/null &
server=$!
trap 'kill $server' EXIT
export PRIVETIX_TIME_SERVER=127.0.0.1:8013
export FTD2XX_DEVICES="${FTD2XX_DEVICES:-PM0001:loopback EN1131:1131 EN1333:1333 EN0020:20 EN2123:2123 EN0022:22 EN2425:2425}"
mono examples/bin/Debug/net48/Example.exe "$@"
