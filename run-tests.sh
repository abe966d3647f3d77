#!/bin/sh
# Builds everything (programs, stand-ins, tests) and runs the tests under Mono on an Xvfb display.
set -e
cd "$(dirname "$0")"
dotnet build XenTools.slnx
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export PATH="$PWD/stubs/bin:$PATH" LD_LIBRARY_PATH="$PWD/out"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/XenTools.Tests/bin/Debug/XenTools.Tests.dll -parallel none "$@"
