#!/bin/bash
# Builds CyteTia and its tests, starts the stand-ins it needs, runs the tests under Mono and Xvfb
# with HKLM in a fresh folder, and stops what it started.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/tests" -c Release -v q -nologo
pids=$("$top/stubs/servers.sh")
registry=$(mktemp -d)
trap 'kill $pids 2>/dev/null || true; rm -rf "$registry"' EXIT
export MONO_REGISTRY_PATH=$registry MONO_IOMAP=all PATH="$top/stubs:$PATH" LANG=en_CA.UTF-8
unset LC_ALL
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
	"$top/tests/bin/Release/net48/CyteTia.Tests.dll" -parallel none -noshadow
