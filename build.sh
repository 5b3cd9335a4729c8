#!/usr/bin/env bash
# Builds the user32 stand-in, the program and its tests, then runs the tests under Mono. The tests
# get a home folder of their own, so settings, Quick Save files and the registry stay out of yours.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libuser32.dll.so stubs/user32.c -lX11 -lpthread
dotnet build tests/QuickSnip.Tests.csproj -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
test_home=$(mktemp -d)
trap 'rm -rf "$test_home"' EXIT
HOME="$test_home" LD_LIBRARY_PATH="$PWD/stubs/bin" mono "$runner" tests/bin/Debug/net48/QuickSnip.Tests.dll
