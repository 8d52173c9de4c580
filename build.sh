#!/usr/bin/env bash
# Builds the client, the stand-ins in stubs/ and the tests, then runs the tests (under Xvfb).
set -e
cd "$(dirname "$0")"
for project in src/SpringClient.csproj stubs/LobbyServer/LobbyServer.csproj stubs/Engine/Engine.csproj tests/Tests.csproj; do
	dotnet build -nologo -v q "$project"
done
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Debug/net48/Tests.dll -parallel none -noshadow
