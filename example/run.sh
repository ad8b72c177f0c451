#!/usr/bin/env bash
# Builds, starts the AI suggestion stand-in in the background on the address appsettings.json
# names, runs the example against it, and stops the stand-in again.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q --nologo example/Example.csproj
dotnet build -v q --nologo stubs/AiSuggestionService/AiSuggestionService.csproj
dotnet stubs/AiSuggestionService/bin/Debug/net10.0/AiSuggestionService.dll --urls http://127.0.0.1:5087 >/dev/null &
service=$!
trap 'kill $service' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5087) 2>/dev/null; do sleep 0.2; done
dotnet example/bin/Debug/net10.0/Example.dll
