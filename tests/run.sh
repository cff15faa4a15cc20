#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs every test under mono in a virtual
# X display. Exits non-zero when a build or a test fails.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Launcher.Tests/Launcher.Tests.csproj" -nologo -v q
export MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" "$here/Launcher.Tests/bin/Debug/net48/Launcher.Tests.dll" -parallel none "$@"
