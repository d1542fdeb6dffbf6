#!/usr/bin/env bash
# Starts the track server stand-in and the device stand-in with the app on it; the server stops
# when the device ends. Extra arguments go to the device (--data DIR, --locale en-US).
set -e
cd "$(dirname "$0")"
PORT="${PORT:-5080}"
dotnet build stubs/Server/Server.csproj -nologo -v q > /dev/null
dotnet build stubs/Device/Device.csproj -nologo -v q > /dev/null
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://127.0.0.1:$PORT" --data stubs/Server/data &
SERVER=$!
trap 'kill $SERVER' EXIT
for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$PORT") 2> /dev/null && break; sleep 0.1; done
dotnet stubs/Device/bin/Debug/net10.0/Device.dll --service-url "http://127.0.0.1:$PORT" "$@"
