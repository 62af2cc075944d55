#!/bin/sh
# Starts what a user needs on this machine: the update server stand-in on its sample data, then the service
# in the foreground under mono-service, with AU_Config.xml beside its exe and stubs/ (msiexec) on PATH.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/AutoUpdate.sln" -v q -nologo
service="$top/002_UpdateClientService/src/UpdateClientService/bin/Debug/net48"
cp "$top/stubs/AU_Config.xml" "$service/"
mono "$top/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" 30580 "$top/stubs/UpdateServer/SampleData" &
trap 'kill $! 2>/dev/null' EXIT INT TERM
PATH="$top/stubs:$PATH" MONO_IOMAP=all mono-service --no-daemon -l:"${TMPDIR:-/tmp}/UpdateClientService.lock" "$service/UpdateClientService.exe"
