#!/bin/bash
# The test command: installs what is missing, starts the stand-ins, builds and runs the tests.
set -e
cd "$(dirname "$0")/.."
bash stubs/sqlserver.sh
dotnet build tests -c Release
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Security.Tests.dll
