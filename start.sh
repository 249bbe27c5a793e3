#!/usr/bin/env bash
# Starts HydroPal on the phone stand-in, with the weather API stand-in on a loopback port.
#   bash start.sh [DATA_DIR]   (default .data, which git ignores; WEATHER_PORT sets the port, default 5087)
set -euo pipefail
cd "$(dirname "$0")"
data=${1:-.data}
port=${WEATHER_PORT:-5087}
dotnet build stubs/Device/Device.csproj -v q --nologo >&2
dotnet build stubs/WeatherServer/WeatherServer.csproj -v q --nologo >&2
dotnet stubs/WeatherServer/bin/Debug/net10.0/WeatherServer.dll "$port" >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (echo >/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
WEATHER_API_URL="http://127.0.0.1:$port/current" dotnet stubs/Device/bin/Debug/net10.0/Device.dll --data "$data"
