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
# -noappdomain: Mono's Windows Forms threads keep a test domain from unloading in time.
HOME="$test_home" LD_LIBRARY_PATH="$PWD/stubs/bin" mono "$runner" tests/bin/Debug/net48/QuickSnip.Tests.dll -noappdomain \
    | tee "$test_home/results"
# The runner's summary, as the one line CI reads: "N passed, N failed, N skipped".
awk '/Total:/ { gsub(",", ""); for (i = 1; i < NF; i++) n[$i] = $(i + 1)
    print n["Total:"] - n["Failed:"] - n["Skipped:"] " passed, " n["Failed:"] + n["Errors:"] " failed, " n["Skipped:"] " skipped" }' "$test_home/results"
